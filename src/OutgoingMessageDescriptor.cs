using System;
using System.Collections.Generic;
using System.Drawing;

using Telterex.Framework;

namespace Telterex.Nexus
{
    #region Nexus Internal
    /// <summary>
    /// One message the game accepts: its wire ID and the types of its parameters, as the game
    /// defined them in the create reply.
    /// </summary>
    internal class OutgoingMessageDescriptor
    {
        private static readonly Dictionary<string, Type> s_TypeMap = new Dictionary<string, Type>
        {
            { "bool", typeof(bool) },
            { "short", typeof(short) },
            { "int", typeof(int) },
            { "long", typeof(long) },
            { "ushort", typeof(ushort) },
            { "uint", typeof(uint) },
            { "ulong", typeof(ulong) },
            { "float", typeof(float) },
            { "string", typeof(string) },
            { "Color", typeof(Color) },
            { "Image", typeof(Image) },
            { "Vec3", typeof(Vec3) },
        };

        private ushort m_uiID;
        private string m_sName;
        private Type[] m_ParameterTypes;

        /// <summary>
        /// The type a definition names, e.g. "float[]" gives float[]; null when it names none.
        /// </summary>
        public static Type ParameterType(string sTypeName)
        {
            bool bArray = sTypeName.EndsWith("[]");
            Type oType;
            if (!s_TypeMap.TryGetValue(bArray ? sTypeName.Substring(0, sTypeName.Length - 2) : sTypeName, out oType))
            {
                return null;
            }
            return bArray ? oType.MakeArrayType() : oType;
        }

        /// <summary>
        /// Reads the rest of the definition: a ushort parameter count, then each parameter's type
        /// name. The whole definition is read even when a type is unknown, so the next one parses.
        /// </summary>
        public bool Init(ushort uiID, string sName, MessageReader message)
        {
            this.m_uiID = uiID;
            this.m_sName = sName;

            bool bValid = true;
            this.m_ParameterTypes = new Type[message.ReadUInt16()];
            for (int i = 0; i < this.m_ParameterTypes.Length; ++i)
            {
                string sTypeName = message.ReadString();
                this.m_ParameterTypes[i] = ParameterType(sTypeName);
                if (this.m_ParameterTypes[i] == null)
                {
                    ErrorHandling.Error(new Exception("Unknown type \"" + sTypeName + "\""),
                        "The message " + sName + " has a parameter of unknown type \"" + sTypeName + "\"", ErrorLevel.warning);
                    bValid = false;
                }
            }
            return bValid;
        }

        public void WriteMessage(MessageWriter writer)
        {
            this.WriteMessage(writer, new object[0]);
        }

        /// <summary>
        /// Writes the ID, then each argument in its declared type. Throws on a wrong argument count
        /// or an argument not of its declared type.
        /// </summary>
        public void WriteMessage(MessageWriter writer, params object[] args)
        {
            if (args.Length != this.m_ParameterTypes.Length)
            {
                throw new Exception(this.m_sName + " takes " + this.m_ParameterTypes.Length + " arguments, not " + args.Length);
            }
            for (int i = 0; i < args.Length; ++i)
            {
                if (!this.m_ParameterTypes[i].IsInstanceOfType(args[i]))
                {
                    throw new Exception("Argument " + i + " of " + this.m_sName + " must be a " + this.m_ParameterTypes[i].Name);
                }
            }

            writer.Write(this.m_uiID);
            for (int i = 0; i < args.Length; ++i)
            {
                writer.Write(args[i], this.m_ParameterTypes[i]);
            }
        }
    }
    #endregion
}
