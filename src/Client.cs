/*
 * Runs one mode session over the shared framework connection. Startup sends a creation request,
 * and the first reply lists the outgoing messages the other side accepts and then creates and
 * inits the local mode; every later message is dispatched by name to a handler method found by
 * reflection. Handlers are methods marked with NexusMessageAttribute on the mode or on a utility,
 * and m_sUtilityBeingInited decides whether RegisterMessages puts them in the mode's map or in a
 * per-utility map. SendMessage writes the client ID and lets an OutgoingMessageDescriptor write
 * the body, and Shutdown tears everything down and sends a notice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Telterex.Framework;

namespace Telterex.Nexus
{
    #region Nexus Internal

    internal class Client : INexusClient, INexusClientHandle
    {
        #region Properties / Vars
        /// <summary>
        /// Set by both constructors; Startup announces this type, and HandleModeCreateMessage
        /// instantiates it when no instance was given.
        /// </summary>
        public Type ModeType { get; private set; }
        public INexusMode Mode { get; private set; }
        public NexusFramework Framework { get; private set; }
        public ushort ID { get; private set; }
        /// <summary>
        /// True from Startup until Shutdown; SendMessage and HasMessage do nothing while it is
        /// false, and ClientManager.RemoveClient only shuts down a client that is still Valid.
        /// </summary>
        public bool Valid { get; private set; }
        /// <summary>
        /// False by default. When set, unknown incoming names throw instead of being dropped, and
        /// receive failures are logged as warnings rather than debug messages.
        /// </summary>
        public bool WarnUnhandled { get; set; }

        /// <summary>
        /// Raised with the success flag once the create reply is handled, whether the mode came up
        /// or the reply reported a failure.
        /// </summary>
        public event NexusFramework.ModeCreatedHandler ModeCreated;

        /// <summary>
        /// Utility type names and top-level message names share this set, so a mode message can't
        /// reuse a utility's name; messages inside a utility are checked only against that
        /// utility's own map.
        /// </summary>
        private HashSet<string> m_NameCollisionMap = new HashSet<string>();
        private List<INexusUtility> m_Utilities = new List<INexusUtility>();
        /// <summary>
        /// Filled only from the create reply, keyed by message name.
        /// </summary>
        private Dictionary<string, OutgoingMessageDescriptor> m_OutgoingMessageMap = new Dictionary<string, OutgoingMessageDescriptor>();
        private Dictionary<string, IncomingMessageDescriptor> m_IncomingMessageMap = new Dictionary<string, IncomingMessageDescriptor>();
        /// <summary>
        /// Keyed by utility type name, then by message name; HandleMessage looks here only when the
        /// first name is not a top-level message.
        /// </summary>
        private Dictionary<string, Dictionary<string, IncomingMessageDescriptor>> m_UtilityMessageMap = new Dictionary<string, Dictionary<string, IncomingMessageDescriptor>>();
        /// <summary>
        /// Set only after a successful create reply; until then RecieveMessage treats every message
        /// as that reply.
        /// </summary>
        private bool m_bHasInited = false;
        /// <summary>
        /// Non-null only inside AddUtility, while that utility's handlers are registered and its
        /// Init runs.
        /// </summary>
        private string m_sUtilityBeingInited = null;

        #endregion

        #region Initialization

        /// <summary>
        /// Keeps the given instance, so HandleModeCreateMessage calls Init on it instead of
        /// creating a new one.
        /// </summary>
        public Client(ushort uiID, INexusMode mode, NexusFramework framework) : this(uiID, mode.GetType(), framework)
        {
            this.Mode = mode;
        }

        public Client(ushort uiID, Type modeType, NexusFramework framework)
        {
            this.ID = uiID;
            this.ModeType = modeType;
            this.Framework = framework;
            this.WarnUnhandled = false;
            
        }

        /// <summary>
        /// Sends a 65535 marker, this client's ID and the mode type's simple name. Valid is set at
        /// once, before any reply, so sends made before the reply find an empty outgoing map and
        /// are reported as not found.
        /// </summary>
        public void Startup()
        {
            MemoryStream oMemStream = new MemoryStream();
            MessageWriter oMessageWriter = new MessageWriter(oMemStream);
            oMessageWriter.Write((ushort)65535);
            oMessageWriter.Write(this.ID);
            oMessageWriter.Write(this.ModeType.Name);

            this.Framework.Connection.SendMessage(oMemStream.ToArray());

            this.Valid = true;
        }

        /// <summary>
        /// The mode shuts down before the utilities, and all maps are emptied before the 65534
        /// notice with this ID is sent, so no handlers remain registered afterwards.
        /// </summary>
        public void Shutdown()
        {
            if (this.Mode != null)
            {
                this.Mode.Shutdown();
            }

            this.Mode = null;

            foreach (INexusUtility oUtility in this.m_Utilities)
            {
                oUtility.Shutdown();
            }
            this.m_Utilities.Clear();

            this.m_NameCollisionMap.Clear();
            this.m_OutgoingMessageMap.Clear();
            this.m_IncomingMessageMap.Clear();
            this.m_UtilityMessageMap.Clear();

            MemoryStream oMemStream = new MemoryStream();
            MessageWriter oMessageWriter = new MessageWriter(oMemStream);
            oMessageWriter.Write((ushort)65534);
            oMessageWriter.Write(this.ID);
            this.Framework.Connection.SendMessage(oMemStream.ToArray());

            this.Valid = false;
        }

        /// <summary>
        /// Binds the method sMethodName on o to the wire name sMethod. A missing method or a
        /// duplicate name is logged as a warning and only that message is skipped, so the caller
        /// goes on registering the rest.
        /// </summary>
        private void RegisterMessage(object o, string sMethod, string sMethodName)
        {
            try
            {
                IncomingMessageDescriptor oDescriptor = new IncomingMessageDescriptor();
                oDescriptor.Init(o, sMethodName);

                // While AddUtility runs, handlers go into that utility's own map, so the same wire
                // name may appear in several utilities and also at top level.
                if (this.m_sUtilityBeingInited != null)
                {
                    Dictionary<string, IncomingMessageDescriptor> oMap =
                        this.m_UtilityMessageMap[this.m_sUtilityBeingInited];

                    if (oMap.ContainsKey(sMethod))
                    {
                        throw new Exception("Collision with existing name: " + sMethod);
                    }

                    oMap[sMethod] = oDescriptor;
                }
                else
                {

                    if (m_NameCollisionMap.Contains(sMethod))
                    {
                        throw new Exception("Collision with existing name: " + sMethod);
                    }

                    this.m_NameCollisionMap.Add(sMethod);

                    this.m_IncomingMessageMap[sMethod] = oDescriptor;
                }
            }
            catch (Exception e)
            {
                ErrorHandling.Error(e, "Failed to register message: " + e.Message, ErrorLevel.warning);
            }
        }

        /// <summary>
        /// Rejects a type that isn't an INexusUtility, or whose name is already used by a utility
        /// or message, with a message box. Otherwise the name is reserved, the utility is built
        /// with its parameterless constructor, its handlers are registered, and then Init runs.
        /// </summary>
        public void AddUtility(Type utilityType)
        {
            if (ReflectionHelper.IsType<INexusUtility>(utilityType))
            {
                string sUtilName = utilityType.Name;
                if (this.m_NameCollisionMap.Contains(sUtilName))
                {
                    MessageBox.Show(@"The utility " + sUtilName + @" could not be added due to a name collision with another utility or message");
                    return;
                }

                this.m_NameCollisionMap.Add(sUtilName);

                INexusUtility utility = (INexusUtility)Activator.CreateInstance(utilityType);

                this.m_Utilities.Add(utility);
                this.m_UtilityMessageMap[sUtilName] = new Dictionary<string, IncomingMessageDescriptor>();

                // Every RegisterMessages call from here to the end of Init, including any that
                // Init makes itself, lands in this utility's map; finally resets the field even if
                // Init throws.
                m_sUtilityBeingInited = sUtilName;
                try
                {
                    this.RegisterMessages(utility);
                    utility.Init(this);
                }
                finally
                {
                    m_sUtilityBeingInited = null;
                }
            }
            else
            {
                MessageBox.Show(@"The type " + utilityType.Name + @" is not a Nexus utility.");
            }
        }

        /// <summary>
        /// Scans the instance methods of o's runtime type, public and non-public, and registers
        /// each one carrying NexusMessageAttribute; only the first such attribute on a method is
        /// used.
        /// </summary>
        public void RegisterMessages(object o)
        {
            Type oModeType = o.GetType();

            MethodInfo[] aMethods = oModeType.GetMethods(
                    BindingFlags.Public |
                    BindingFlags.Instance |
                    BindingFlags.NonPublic);

            foreach (var method in aMethods)
            {
                object[] aAttributes = method.GetCustomAttributes(typeof(NexusMessageAttribute), true);
                if (aAttributes != null && aAttributes.Length > 0)
                {
                    NexusMessageAttribute attribute = (NexusMessageAttribute)aAttributes[0];
                    // An empty attribute name falls back to the method name.
                    this.RegisterMessage(o, string.IsNullOrEmpty(attribute.MessageName) ? method.Name : attribute.MessageName, method.Name);
                }
            }
        }

        #endregion

        #region Recieving Messages

        /// <summary>
        /// Gets the rest of a message after ClientManager has read the client ID. Any exception
        /// escaping the handlers is logged here rather than passed to the connection.
        /// </summary>
        public void RecieveMessage(MessageReader message)
        {
            try
            {
                if (this.Mode == null || !this.m_bHasInited)
                {
                    this.HandleModeCreateMessage(message);
                }
                else
                {
                    this.HandleMessage(message);
                }
            }
            catch (Exception e)
            {
                ErrorHandling.Error(e,
                    "Failed to interpret received message:\n" +
                    e.Message,
                    (this.WarnUnhandled) ? ErrorLevel.warning : ErrorLevel.debug
                    );
            }
        }

        /// <summary>
        /// The reply starts with a ushort count. 65535 means failure and is followed by a reason
        /// string; any other value is followed by that many entries, each a name plus whatever
        /// OutgoingMessageDescriptor.Init reads, with indices 0 to count-1 given in order. A
        /// failure of any kind removes this client from the framework; success sets m_bHasInited so
        /// later messages go to HandleMessage.
        /// </summary>
        private void HandleModeCreateMessage(MessageReader message)
        {
            bool bSuccess;
            try
            {
                ushort uiCount = message.ReadUInt16();
                if (uiCount != 65535)
                {
                    for (ushort ui = 0; ui < uiCount; ++ui)
                    {
                        string sName = message.ReadString();

                        OutgoingMessageDescriptor oDescriptor = new OutgoingMessageDescriptor();
                        // A descriptor whose Init fails is left out of the map, so sending that
                        // name later is reported as not found; the remaining entries are still
                        // read.
                        if (oDescriptor.Init(ui, sName, message))
                        {
                            this.m_OutgoingMessageMap[sName] = oDescriptor;
                        }
                        else
                        {
                            MessageBox.Show("The message " + sName + " can not be used unit the errors are resolved");
                        }
                    }

                    try
                    {
                        if (this.Mode == null)
                        {
                            this.Mode = (INexusMode)Activator.CreateInstance(this.ModeType);
                        }

                        // If Init throws, no handlers are registered and the client is removed
                        // below.
                        this.Mode.Init(this);
                        this.RegisterMessages(this.Mode);

                        bSuccess = true;
                    }
                    catch (Exception e)
                    {
                        ErrorHandling.Error(e, "Exception thrown during mode initialization:\n" + e.Message, ErrorLevel.warning);
                        bSuccess = false;
                    }
                }
                else
                {
                    string sReason = message.ReadString();
                    MessageBox.Show("Mode failed to create:\n" + sReason);
                    bSuccess = false;
                }
                // Raised for a failure reply too, but not when reading the reply itself throws.
                if (this.ModeCreated != null)
                {
                    this.ModeCreated(this, new NexusFrameworkEventArgs(bSuccess, this));
                }
            }
            catch (Exception e)
            {
                ErrorHandling.Error(e, ErrorLevel.debug);
                bSuccess = false;
            }

            if (!bSuccess)
            {
                this.Framework.RemoveClient(this);
            }
            else
            {
                this.m_bHasInited = true;
            }
        }

        /// <summary>
        /// A top-level message name calls its handler with the rest of the message. A utility name
        /// means a second name follows, looked up in that utility's map; for example "Chat" then
        /// "Say" reaches the handler registered as Say in utility Chat. Unknown names are dropped
        /// silently unless WarnUnhandled is set.
        /// </summary>
        private void HandleMessage(MessageReader message)
        {
            string sMessage = message.ReadString();

            IncomingMessageDescriptor oDescriptor;

            if (this.m_IncomingMessageMap.TryGetValue(sMessage, out oDescriptor))
            {
                try
                {
                    oDescriptor.Invoke(message);
                }
                catch (Exception e)
                {
                    ErrorHandling.Error(e, "Failed to invoke received \"" + sMessage + "\":\n" + e.Message, ErrorLevel.warning);
                }
            }
            else
            {
                Dictionary<string, IncomingMessageDescriptor> oMap;

                if (this.m_UtilityMessageMap.TryGetValue(sMessage, out oMap))
                {
                    string sUtilMsg = message.ReadString();
                    if (oMap.TryGetValue(sUtilMsg, out oDescriptor))
                    {
                        oDescriptor.Invoke(message);
                    }
                    else if (WarnUnhandled)
                    {
                        throw new Exception("Message " + sUtilMsg + " not found for Nexus utility " + sMessage);
                    }
                }
                else if (this.WarnUnhandled)
                {
                    throw new Exception("Message type \"" + sMessage + "\" was not found.");
                }
            }
        }

        #endregion

        #region Sending Messages

        /// <summary>
        /// Also false until the create reply has filled the outgoing map.
        /// </summary>
        public bool HasMessage(string sMessageName)
        {
            if (!Valid)
                return false;

            return m_OutgoingMessageMap.ContainsKey(sMessageName);
        }

        /// <summary>
        /// Layout is the client ID followed by the descriptor's body; the connection adds the
        /// length prefix. An unknown name throws inside the try, so it is logged as a warning and
        /// nothing is sent.
        /// </summary>
        public void SendMessage(string sMessageName)
        {
            try
            {
                if (!Valid)
                    return;

                MemoryStream oMemStream = new MemoryStream();

                MessageWriter oMessageWriter = new MessageWriter(oMemStream);
                oMessageWriter.Write(this.ID);
                OutgoingMessageDescriptor oDescriptor;
                if (this.m_OutgoingMessageMap.TryGetValue(sMessageName, out oDescriptor))
                {
                    oDescriptor.WriteMessage(oMessageWriter);
                }
                else
                {
                    throw new Exception("Message type \"" + sMessageName + "\" was not found.");
                }
                this.Framework.Connection.SendMessage(oMemStream.ToArray());
            }
            catch (Exception e)
            {
                ErrorHandling.Error(e, "Failed to send " + sMessageName + ":\n" + e.Message, ErrorLevel.warning);
            }
        }

        /// <summary>
        /// Same as the overload above, but the descriptor also writes args as the message's
        /// parameters.
        /// </summary>
        public void SendMessage(string sMessageName, params object[] args)
        {
            try
            {
                if (!Valid)
                    return;

                MemoryStream oMemStream = new MemoryStream();
                MessageWriter oMessageWriter = new MessageWriter(oMemStream);

                oMessageWriter.Write(this.ID);
                OutgoingMessageDescriptor oDescriptor;
                if (this.m_OutgoingMessageMap.TryGetValue(sMessageName, out oDescriptor))
                {
                    oDescriptor.WriteMessage(oMessageWriter, args);
                }
                else
                {
                    throw new Exception("Message type \"" + sMessageName + "\" was not found.");
                }
                this.Framework.Connection.SendMessage(oMemStream.ToArray());
            }
            catch (Exception e)
            {
                ErrorHandling.Error(e, "Failed to send " + sMessageName + ":\n" + e.Message, ErrorLevel.warning);
            }
        }

        #endregion
    }

    #endregion
}
