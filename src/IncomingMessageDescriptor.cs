/*
 * Binds one incoming message to an instance method found by reflection, and calls that method with
 * one value read from the message for each declared parameter, in order.
 */
using System;
using System.Reflection;

using Telterex.Framework;

namespace Telterex.Nexus
{
    #region Nexus Internal
    internal class IncomingMessageDescriptor
    {
        private object m_Object;
        private MethodInfo m_Method;
        private Type[] m_ParameterTypes;
        /// <summary>
        /// One array shared by every Invoke call.
        /// </summary>
        private object[] m_Parameters;

        /// <summary>
        /// Throws for a null o or a missing method, and GetMethod throws AmbiguousMatchException
        /// when the name is overloaded; RegisterMessage logs these. The parameter types are cached
        /// here.
        /// </summary>
        public void Init(object o, string sMethod)
        {
            if (o == null)
            {
                throw new Exception("NULL objects are not valid message listeners");
            }

            m_Object = o;
            Type oType = m_Object.GetType();

            m_Method = oType.GetMethod(sMethod,
                BindingFlags.Public |
                BindingFlags.Instance |
                BindingFlags.NonPublic);

            if (m_Method == null)
            {
                throw new Exception("Could not find " +
                    sMethod + " in " + oType.Name +
                    ".\nCheck class definition.");
            }

            ParameterInfo[] aParams = m_Method.GetParameters();
            m_ParameterTypes = new Type[aParams.Length];
            for(int i=0;i<aParams.Length;++i)
            {
                m_ParameterTypes[i] = aParams[i].ParameterType;
            }

            m_Parameters = new object[m_ParameterTypes.Length];

        }

        /// <summary>
        /// Reads all parameters before the call, so a read error goes to the caller and the method
        /// is not run; exceptions thrown by the method are logged here as warnings. For example
        /// Foo(int, string) needs 4 bytes followed by a zero-terminated string.
        /// </summary>
        public void Invoke(MessageReader message)
        {
            for (int i = 0; i < m_Parameters.Length; ++i)
            {
                m_Parameters[i] = message.Read(m_ParameterTypes[i]);
            }

            try
            {
                m_Method.Invoke(m_Object, m_Parameters);
            }
            catch (Exception e)
            {
                ErrorHandling.Error(e, "Exception in message handler for " + m_Method.Name + ":\n" + e.Message, ErrorLevel.warning);
            }
        }
    }
    #endregion
}
