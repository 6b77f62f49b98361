/*
 * Client-side plumbing for a remote workflow service. BELMEVELWorkflowServiceConnection builds a
 * channel from a chosen binding, opens it on first use, and passes each public call through with
 * the stored server instance added. The service answers with BELMEVELOutput or BELMEVELListOutput
 * data contracts, or with streams that are read into strings. The output types can turn themselves
 * into a UTF-8 XML stream that carries a stylesheet instruction and a BaseAddress attribute; their
 * TypeConverters map to and from XML strings through SerializationHelper. Separately, a
 * string-to-Guid dictionary can be saved to disk and read back with BinaryFormatter, and reading
 * accepts only the types SerializableDictionaryBinder allows.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Configuration;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Text;

namespace GarviRio
{
    /// <summary>
    /// A Dictionary of string keys to Guid values marked for binary serialization;
    /// BinarySerializationHelper saves and loads it as a whole.
    /// </summary>
    [Serializable]
    public class SerializableDictionary : Dictionary<string, Guid>, System.Runtime.Serialization.ISerializable
    {
        public SerializableDictionary() : base()
        {

        }

        /// <summary>
        /// BinaryFormatter needs this serialization constructor to rebuild the object; Dictionary's
        /// own constructor restores the saved state, which is finished later in OnDeserialization.
        /// </summary>
        public SerializableDictionary(SerializationInfo info, StreamingContext sc) : base(info, sc)
        {

        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Saving is left to Dictionary, so the stream holds its comparer and key/value pairs
            // and nothing more.
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// Dictionary fills its buckets from the saved pairs at this point, so this override must
        /// keep calling the base method.
        /// </summary>
        public override void OnDeserialization(Object sender)
        {
            base.OnDeserialization(sender);
        }
    }

    /// <summary>
    /// Limits which types ReadFromFile can create from a file; each type name asked for is either
    /// mapped to a known Type or rejected.
    /// </summary>
    internal sealed class SerializableDictionaryBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Type names are compared in full and the assembly name is ignored, so the dictionary
            // and Guid resolve whatever assembly the stream records.
            if (typeName == typeof(SerializableDictionary).FullName)
                return typeof(SerializableDictionary);

            if (typeName == typeof(Guid).FullName)
                return typeof(Guid);

            // Dictionary's serialized form carries an array of KeyValuePair<string, Guid> and its
            // equality comparer, so these two generic families are let through, but only when they
            // come from mscorlib.
            if (assemblyName != null && assemblyName.StartsWith("mscorlib")
                && (typeName.StartsWith("System.Collections.Generic.KeyValuePair`2")
                    || typeName.StartsWith("System.Collections.Generic.GenericEqualityComparer`1")))
            {
                // The name is rebuilt as "typeName, assemblyName" so Type.GetType can find a
                // generic type that has assembly-qualified arguments; the true argument makes a
                // failed lookup throw and never return null.
                return Type.GetType(string.Format("{0}, {1}", typeName, assemblyName), true);
            }

            // Any other type stops deserialization at once, so a file whose data holds anything
            // else fails with SerializationException.
            throw new SerializationException(string.Format("Type {0} is not allowed.", typeName));
        }
    }

    public static class BinarySerializationHelper
    {
        /// <summary>
        /// Reads a whole file as one serialized SerializableDictionary. A missing file fails in
        /// OpenRead, and a stream whose root is some other allowed type fails at the cast.
        /// </summary>
        public static SerializableDictionary ReadFromFile(string FilePath)
        {
            BinaryFormatter binaryFormatter = null;
            FileStream f = null;

            try
            {
            	binaryFormatter = new BinaryFormatter();
                // The binder has to be set before Deserialize is called, because every type name
                // in the stream is resolved through it.
                binaryFormatter.Binder = new SerializableDictionaryBinder();
                f = File.OpenRead(FilePath);
                return (SerializableDictionary)binaryFormatter.Deserialize(f);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // The finally block closes the file whether the read succeeded or threw; f stays
                // null if OpenRead itself failed.
                if (f != null)
                {
                    f.Close();
                }
            }
        }

        /// <summary>
        /// Writes the dictionary as the whole file content, in the format ReadFromFile expects.
        /// </summary>
        public static void WriteToFile(string FilePath, SerializableDictionary tempDictionary)
        {
            FileStream f = null;

            try
            {
                BinaryFormatter binaryFormatter = new BinaryFormatter();
                // File.Create truncates an existing file, so earlier content is replaced and not
                // added to.
                f = File.Create(FilePath);
                binaryFormatter.Serialize(f, tempDictionary);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (f != null)
                {
                    f.Close();
                }
            }
        }
    }

    public static class SerializationHelper
    {
        /// <summary>
        /// Turns an XML string into an object of ObjectType with DataContractSerializer. The
        /// converters use it to parse the text that Serialize makes.
        /// </summary>
        public static object Deserialize(string InputXml, Type ObjectType)
        {
            StringReader stringReader = null;
            XmlReader xmlReader = null;

            try
            {
                DataContractSerializer dataContractSerializer = new DataContractSerializer(ObjectType);
                stringReader = new StringReader(InputXml);
                // Fragment conformance lets the reader accept input that has a processing
                // instruction, such as the stylesheet line Serialize writes, before the root
                // element and no XML declaration.
                XmlReaderSettings settings = new XmlReaderSettings()
                {
                    ConformanceLevel = ConformanceLevel.Fragment
                };

                xmlReader = XmlReader.Create(stringReader, settings);
                // ReadObject checks that the root element's name and namespace match ObjectType's
                // data contract and throws if they do not.
                return dataContractSerializer.ReadObject(xmlReader);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (stringReader != null)
                {
                    stringReader.Close();
                    stringReader.Dispose();
                    stringReader = null;
                }

                if (xmlReader != null)
                {
                    xmlReader.Close();
                    xmlReader = null;
                }
            }
        }

        /// <summary>
        /// Serializes any data-contract object to an XML string led by a stylesheet processing
        /// instruction with a fixed relative href. A null argument fails at GetType.
        /// </summary>
        public static string Serialize(object ObjectToSerialize)
        {
            try
            {
                DataContractSerializer dataContractSerializer = new DataContractSerializer(ObjectToSerialize.GetType());
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                XmlWriterSettings settings = new XmlWriterSettings()
                {
                    OmitXmlDeclaration = true,
                    ConformanceLevel = ConformanceLevel.Fragment
                };

                // The instruction is put into the builder before the writer is made, and the
                // writer then adds the object after it.
                sb.Append("<?xml-stylesheet type='text/xsl' href='BELMEVELOutputTransform.xsl' ?>");
                XmlWriter xmlWriter = XmlWriter.Create(sb, settings);
                dataContractSerializer.WriteObject(xmlWriter, ObjectToSerialize);
                xmlWriter.Flush();
                xmlWriter.Close();

                return sb.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }

    /// <summary>
    /// The converter attribute lets TypeDescriptor-based code turn this type to and from its XML
    /// string; KnownType lets a serializer built for the base type accept the list subclass.
    /// </summary>
    [TypeConverter(typeof(BELMEVELOutputConverter))]
    [DataContract(Name = "BELMEVELOutput", Namespace = "http://xsd.belmevel.com/GarviRio")]
    [KnownType(typeof(BELMEVELListOutput))]
    public class BELMEVELOutput
    {
        /// <summary>
        /// Message returned from workflow
        /// </summary>
        [DataMember(Name = "Message", IsRequired = true)]
        public string Message { get; set; }

        /// <summary>
        /// True if there is an error
        /// </summary>
        [DataMember(Name = "IsError", IsRequired = true)]
        public bool IsError { get; set; }

        /// <summary>
        /// Builds the response body as a UTF-8 stream: a stylesheet instruction, then the
        /// serialized object, then a BaseAddress attribute inserted into the root element.
        /// RestAddressLevel is how many directory levels the stylesheet href climbs, for example 2
        /// gives "../../BELMEVELOutputTransform.xsl".
        /// </summary>
        public Stream ToStream(int RestAddressLevel)
        {
            try
            {
                DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(BELMEVELOutput));
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                XmlWriterSettings settings = new XmlWriterSettings()
                {
                    OmitXmlDeclaration = true,
                    ConformanceLevel = ConformanceLevel.Fragment
                };

                // The declaration is left out and fragment conformance is used so that no XML
                // declaration follows the instruction already in the builder.
                sb.Append(string.Format("<?xml-stylesheet type='text/xsl' href='{0}BELMEVELOutputTransform.xsl' ?>", GetRootModifier(RestAddressLevel)));
                XmlWriter xmlWriter = XmlWriter.Create(sb, settings);
                dataContractSerializer.WriteObject(xmlWriter, this);
                xmlWriter.Flush();
                xmlWriter.Close();

                string tempXML = sb.ToString();
                string baseAddress = "http://" + System.Configuration.ConfigurationManager.AppSettings["servicebaseaddress"];
                if (!baseAddress.EndsWith("/"))
                    baseAddress = baseAddress + "/";

                string dcNamespace = "\"http://xsd.belmevel.com/GarviRio\"";
                // The serializer writes the contract namespace as the root element's xmlns value,
                // so inserting right after its closing quote puts BaseAddress="..." inside the
                // root start tag.
                tempXML = tempXML.Insert(tempXML.IndexOf(dcNamespace) + dcNamespace.Length, string.Format(" BaseAddress=\"{0}\"", baseAddress));
                Encoding encoding = Encoding.GetEncoding("UTF-8");
                Byte[] byteArray = encoding.GetBytes(tempXML);
                sb = null;
                return new MemoryStream(byteArray);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds a relative prefix of one "../" per level; zero or a negative count gives an empty
        /// string.
        /// </summary>
        private string GetRootModifier(int RestAddressLevel)
        {
            try
            {
                string rootModifier = string.Empty;

                // With RestAddressLevel 3 the loop runs three times and returns "../../../".
                for (int i = 0; i < RestAddressLevel; i++)
                {
                    rootModifier = rootModifier + "../";
                }

                return rootModifier;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }

    /// <summary>
    /// Output that adds a list of strings to Message and IsError; it uses its own converter and
    /// transform stylesheet.
    /// </summary>
    [TypeConverter(typeof(BELMEVELListOutputConverter))]
    [DataContract(Name = "BELMEVELListOutput", Namespace = "http://xsd.belmevel.com/GarviRio")]
    public class BELMEVELListOutput : BELMEVELOutput
    {
        /// <summary>
        /// The list starts empty so callers can add to it at once; data-contract deserialization
        /// does not run this constructor, so on the reading side ListOutput is set from the message
        /// content.
        /// </summary>
        public BELMEVELListOutput()
        {
            ListOutput = new List<string>();
        }

        [DataMember(Name = "ListOutput")]
        public List<string> ListOutput { get; set; }

        /// <summary>
        /// The same steps as the base ToStream, but with this type's serializer and
        /// BELMEVELListOutputTransform.xsl. It hides and does not override the base method, so
        /// which one runs depends on the compile-time type of the reference.
        /// </summary>
        public new Stream ToStream(int RestAddressLevel)
        {
            try
            {
                DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(BELMEVELListOutput));
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                XmlWriterSettings settings = new XmlWriterSettings()
                {
                    OmitXmlDeclaration = true,
                    ConformanceLevel = ConformanceLevel.Fragment
                };

                sb.Append(string.Format("<?xml-stylesheet type='text/xsl' href='{0}BELMEVELListOutputTransform.xsl' ?>", GetRootModifier(RestAddressLevel)));
                XmlWriter xmlWriter = XmlWriter.Create(sb, settings);
                dataContractSerializer.WriteObject(xmlWriter, this);
                xmlWriter.Flush();
                xmlWriter.Close();

                string tempXML = sb.ToString();
                string baseAddress = "http://" + System.Configuration.ConfigurationManager.AppSettings["servicebaseaddress"];
                if (!baseAddress.EndsWith("/"))
                    baseAddress = baseAddress + "/";

                string dcNamespace = "\"http://xsd.belmevel.com/GarviRio\"";
                tempXML = tempXML.Insert(tempXML.IndexOf(dcNamespace) + dcNamespace.Length, string.Format(" BaseAddress=\"{0}\"", baseAddress));
                Encoding encoding = Encoding.GetEncoding("UTF-8");
                Byte[] byteArray = encoding.GetBytes(tempXML);
                return new MemoryStream(byteArray);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private string GetRootModifier(int RestAddressLevel)
        {
            try
            {
                string rootModifier = string.Empty;

                for (int i = 0; i < RestAddressLevel; i++)
                {
                    rootModifier = rootModifier + "../";
                }

                return rootModifier;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }

    /// <summary>
    /// Runtime conversion of BELMEVELOutput
    /// </summary>
    public class BELMEVELOutputConverter : TypeConverter
    {
        /// <summary>
        /// Only string is added as a source type; any other type is left to the base converter's
        /// decision.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext Context, Type SourceType)
        {
            if (SourceType == typeof(string))
                return true;

            return base.CanConvertFrom(Context, SourceType);
        }

        /// <summary>
        /// A string is parsed as XML into a BELMEVELOutput; any other value goes to the base
        /// method, which does not convert it.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext Context, System.Globalization.CultureInfo Culture, object Value)
        {
            Culture?.ClearCachedData();

            if (Value is string)
                return SerializationHelper.Deserialize(Value.ToString(), typeof(BELMEVELOutput));

            return base.ConvertFrom(Context, Culture, Value);
        }

        public override object ConvertTo(ITypeDescriptorContext Context, System.Globalization.CultureInfo Culture,
            object Value, Type DestinationType)
        {
            Culture?.ClearCachedData();

            if (DestinationType == typeof(string))
            {
                // Serialization uses the value's runtime type, so a list output passed here is
                // written with its own contract.
                return SerializationHelper.Serialize(Value);
            }

            return base.ConvertTo(Context, Culture, Value, DestinationType);
        }
    }

    /// <summary>
    /// Runtime conversion of BELMEVELListOutput
    /// </summary>
    public class BELMEVELListOutputConverter : TypeConverter
    {
        /// <summary>
        /// String is accepted as a source, as in the base output converter.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext Context, Type SourceType)
        {
            if (SourceType == typeof(string))
                return true;

            return base.CanConvertFrom(Context, SourceType);
        }

        /// <summary>
        /// A string becomes a BELMEVELListOutput; its root element must match the list contract or
        /// Deserialize throws.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext Context, System.Globalization.CultureInfo Culture, object Value)
        {
            Culture?.ClearCachedData();

            if (Value is string)
                return SerializationHelper.Deserialize(Value.ToString(), typeof(BELMEVELListOutput));

            return base.ConvertFrom(Context, Culture, Value);
        }

        public override object ConvertTo(ITypeDescriptorContext Context, System.Globalization.CultureInfo Culture,
            object Value, Type DestinationType)
        {
            Culture?.ClearCachedData();

            if (DestinationType == typeof(string))
            {
                return SerializationHelper.Serialize(Value);
            }

            return base.ConvertTo(Context, Culture, Value, DestinationType);
        }
    }

    /// <summary>
    /// Holds one channel factory and one channel to the workflow service for its whole lifetime.
    /// Each public call opens the channel if needed and adds the stored server instance. Dispose or
    /// CloseConnection tears both down.
    /// </summary>
    public class BELMEVELWorkflowServiceConnection : IDisposable
    {
        /// <summary>
        /// The factory is kept so CloseConnection can close or abort it after the channel.
        /// </summary>
        private ChannelFactory<ISYSPROWorkflowService> ClientChannelFactory;
        private ISYSPROWorkflowService ClientChannel;

        /// <summary>
        /// Sent as the first argument of every instance-specific service operation; it is set once
        /// in the constructor.
        /// </summary>
        private string ServerInstance = string.Empty;

	/// <summary>
	/// The channel is built here, so a bad address or binding fails at construction time and not on
	/// the first call.
	/// </summary>
	public BELMEVELWorkflowServiceConnection(string BaseAddress, WorkflowSoapBinding binding, string serverInstance)
        {
            try
            {
                ServerInstance = serverInstance;
                InitializeChannel(BaseAddress, binding);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Picks and sets up a binding, normalizes the address to end in "Soap", then makes the
        /// factory and channel. The channel is not opened here; OpenChannel does that on first use.
        /// </summary>
        private void InitializeChannel(string BaseAddress, WorkflowSoapBinding binding)
        {
            try
            {
                // For each binding kind, size and reader quotas are raised to int.MaxValue,
                // MaxDepth is set to 1000, and security mode is set to None.
                Binding selectedBinding = null;
                switch (binding)
                {

                    // WSHttpBinding has no MaxBufferSize, so only the HTTP and NetTcp/named-pipe
                    // cases set it.
                    case WorkflowSoapBinding.BasicHttp:
                        selectedBinding = new BasicHttpBinding();
                        ((BasicHttpBinding)selectedBinding).Security.Mode = BasicHttpSecurityMode.None;
                        ((BasicHttpBinding)selectedBinding).MaxReceivedMessageSize = int.MaxValue;
                        ((BasicHttpBinding)selectedBinding).MaxBufferSize = int.MaxValue;
                        ((BasicHttpBinding)selectedBinding).MaxBufferPoolSize = int.MaxValue;
                        ((BasicHttpBinding)selectedBinding).ReaderQuotas.MaxStringContentLength = int.MaxValue;
                        ((BasicHttpBinding)selectedBinding).ReaderQuotas.MaxArrayLength = int.MaxValue;
                        ((BasicHttpBinding)selectedBinding).ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                        ((BasicHttpBinding)selectedBinding).ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                        ((BasicHttpBinding)selectedBinding).ReaderQuotas.MaxDepth = 1000;
                        break;

                    case WorkflowSoapBinding.WSHttp:
                        selectedBinding = new WSHttpBinding();
                        ((WSHttpBinding)selectedBinding).Security.Mode = SecurityMode.None;
                        ((WSHttpBinding)selectedBinding).MaxReceivedMessageSize = int.MaxValue;
                        ((WSHttpBinding)selectedBinding).MaxBufferPoolSize = int.MaxValue;
                        ((WSHttpBinding)selectedBinding).ReaderQuotas.MaxStringContentLength = int.MaxValue;
                        ((WSHttpBinding)selectedBinding).ReaderQuotas.MaxArrayLength = int.MaxValue;
                        ((WSHttpBinding)selectedBinding).ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                        ((WSHttpBinding)selectedBinding).ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                        ((WSHttpBinding)selectedBinding).ReaderQuotas.MaxDepth = 1000;
                        break;

                    // NetTcp also sets MaxConnections and ListenBacklog, both to 400000.
                    case WorkflowSoapBinding.NetTcp:
                        selectedBinding = new NetTcpBinding();
                        ((NetTcpBinding)selectedBinding).Security.Mode = SecurityMode.None;
                        ((NetTcpBinding)selectedBinding).MaxReceivedMessageSize = int.MaxValue;
                        ((NetTcpBinding)selectedBinding).MaxBufferSize = int.MaxValue;
                        ((NetTcpBinding)selectedBinding).MaxBufferPoolSize = int.MaxValue;
                        ((NetTcpBinding)selectedBinding).MaxConnections = 400000;
                        ((NetTcpBinding)selectedBinding).ReaderQuotas.MaxStringContentLength = int.MaxValue;
                        ((NetTcpBinding)selectedBinding).ReaderQuotas.MaxArrayLength = int.MaxValue;
                        ((NetTcpBinding)selectedBinding).ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                        ((NetTcpBinding)selectedBinding).ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                        ((NetTcpBinding)selectedBinding).ReaderQuotas.MaxDepth = 1000;
                        ((NetTcpBinding)selectedBinding).ListenBacklog = 400000;
                        break;

                    // Named pipes set MaxConnections to 10000 and have no listen backlog setting.
                    case WorkflowSoapBinding.NetNamedPipe:
                        selectedBinding = new NetNamedPipeBinding();
                        ((NetNamedPipeBinding)selectedBinding).Security.Mode = NetNamedPipeSecurityMode.None;
                        ((NetNamedPipeBinding)selectedBinding).MaxReceivedMessageSize = int.MaxValue;
                        ((NetNamedPipeBinding)selectedBinding).MaxBufferSize = int.MaxValue;
                        ((NetNamedPipeBinding)selectedBinding).MaxBufferPoolSize = int.MaxValue;
                        ((NetNamedPipeBinding)selectedBinding).MaxConnections = 10000;
                        ((NetNamedPipeBinding)selectedBinding).ReaderQuotas.MaxStringContentLength = int.MaxValue;
                        ((NetNamedPipeBinding)selectedBinding).ReaderQuotas.MaxArrayLength = int.MaxValue;
                        ((NetNamedPipeBinding)selectedBinding).ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                        ((NetNamedPipeBinding)selectedBinding).ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                        ((NetNamedPipeBinding)selectedBinding).ReaderQuotas.MaxDepth = 1000;
                        break;

                    // Any other enum value gets the same setup as BasicHttp.
                    default:
                        selectedBinding = new BasicHttpBinding();
                        ((BasicHttpBinding)selectedBinding).Security.Mode = BasicHttpSecurityMode.None;
                        ((BasicHttpBinding)selectedBinding).MaxReceivedMessageSize = int.MaxValue;
                        ((BasicHttpBinding)selectedBinding).MaxBufferSize = int.MaxValue;
                        ((BasicHttpBinding)selectedBinding).MaxBufferPoolSize = int.MaxValue;
                        ((BasicHttpBinding)selectedBinding).ReaderQuotas.MaxStringContentLength = int.MaxValue;
                        ((BasicHttpBinding)selectedBinding).ReaderQuotas.MaxArrayLength = int.MaxValue;
                        ((BasicHttpBinding)selectedBinding).ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                        ((BasicHttpBinding)selectedBinding).ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                        ((BasicHttpBinding)selectedBinding).ReaderQuotas.MaxDepth = 1000;
                        break;
                }

                // These binding timeouts are 20 minutes, and the channel's OperationTimeout is set
                // separately to 10 minutes after the channel is created.
                selectedBinding.CloseTimeout = TimeSpan.FromMinutes(20.0);
                selectedBinding.SendTimeout = TimeSpan.FromMinutes(20.0);
                selectedBinding.ReceiveTimeout = TimeSpan.FromMinutes(20.0);
                selectedBinding.OpenTimeout = TimeSpan.FromMinutes(20.0);

                if (!BaseAddress.EndsWith("Soap"))
                {
                    if (!BaseAddress.EndsWith("/"))
                        BaseAddress = BaseAddress + "/Soap";
                    else
                        BaseAddress = BaseAddress + "Soap";
                }

                EndpointAddress endpointAddress = new EndpointAddress(new Uri(BaseAddress));
                ClientChannelFactory = new ChannelFactory<ISYSPROWorkflowService>(selectedBinding, endpointAddress);
                // OperationTimeout belongs to the channel proxy and not to the binding, so it can
                // only be set after CreateChannel.
                ClientChannel = ClientChannelFactory.CreateChannel();
                ((IContextChannel)ClientChannel).OperationTimeout = TimeSpan.FromMinutes(10);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Makes a value safe to put inside one CDATA section by splitting every "]]&gt;". For
        /// example "a]]&gt;b" becomes "a]]]]&gt;&lt;![CDATA[&gt;b", which a parser reads back as
        /// "a]]&gt;b". Null stays null, and AppendFormat writes it as empty text.
        /// </summary>
        private static string GetCDataContent(string value)
        {
            if (value == null)
                return null;

            return value.Replace("]]>", "]]]]><![CDATA[>");
        }

        /// <summary>
        /// Reads a whole response stream as text; the reader guesses the encoding from a byte-order
        /// mark and otherwise uses UTF-8.
        /// </summary>
        private string GetStringFromStream(Stream streamIn)
        {
            try
            {
                // Disposing the StreamReader also closes the service's stream, so it cannot be
                // read a second time.
                using (StreamReader sr = new StreamReader(streamIn))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Opens the channel lazily. Only a channel still in the Created state is opened; in any
        /// other state the call goes ahead on the channel as it is.
        /// </summary>
        private void OpenChannel()
        {
            if (((ICommunicationObject)ClientChannel).State == CommunicationState.Created)
                ((ICommunicationObject)ClientChannel).Open();
        }

        /// <summary>
        /// Makes a round trip with GetVersion and throws the service or communication error if that
        /// fails; the version itself is thrown away.
        /// </summary>
        public void TestConnection()
        {
            try
            {
                OpenChannel();
                ClientChannel.GetVersion();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public BELMEVELOutput GetServiceVersion()
        {
            try
            {
                OpenChannel();
                return ClientChannel.GetVersion();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Passes already-built input XML and a WaitReply string straight to the service.
        /// </summary>
        public BELMEVELOutput SendMessage(string CompanyCode, string WorkflowName, string OperationName, string InputXml, string ContractName, string WaitReply)
        {
            try
            {
                OpenChannel();
                // The service's parameter order differs from this method's: ServerInstance comes
                // first and CompanyCode comes after the input XML.
                return ClientChannel.SendMessage(ServerInstance, WorkflowName, OperationName, InputXml, CompanyCode, ContractName, WaitReply);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Builds the input XML from fixed fields and a parameter dictionary, then sends it with
        /// the service's SendMessage. Parameters must not be null, because the loop enumerates it.
        /// </summary>
        public BELMEVELOutput SendMessage(string CompanyCode, string WorkflowName, string OperationName, string KeyId,
            string BELMEVELOperator, string ENetGuid, Dictionary<string, string> Parameters, string ContractName, bool WaitReply)
        {
            try
            {
                System.Text.StringBuilder Variables = new System.Text.StringBuilder();
                Variables.Append("<Variables>");
                // SecurityElement.Escape replaces the five XML special characters, so these three
                // values can go straight into element text.
                Variables.AppendFormat("<KeyId>{0}</KeyId>", System.Security.SecurityElement.Escape(KeyId));
                Variables.AppendFormat("<BELMEVELOperator>{0}</BELMEVELOperator>", System.Security.SecurityElement.Escape(BELMEVELOperator));
                Variables.AppendFormat("<enetGuid>{0}</enetGuid>", System.Security.SecurityElement.Escape(ENetGuid));
                // Each parameter becomes one element in dictionary enumeration order; a key that
                // repeats a fixed field name such as KeyId gives a second element of that name.
                foreach (KeyValuePair<string, string> kvp in Parameters)
                {
                    // EncodeLocalName turns each key into a valid element name, for example "Order
                    // No" becomes "Order_x0020_No". Values go into CDATA, so markup characters in
                    // them stay literal.
                    Variables.AppendFormat("<{0}><![CDATA[{1}]]></{0}>", XmlConvert.EncodeLocalName(kvp.Key), GetCDataContent(kvp.Value));
                }
                Variables.Append("</Variables>");

                OpenChannel();
                // The bool is sent as the string "True" or "False".
                return ClientChannel.SendMessage(ServerInstance, WorkflowName, OperationName, Variables.ToString(), CompanyCode, ContractName, WaitReply.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public BELMEVELOutput GetAvailableInstances()
        {
            try
            {
                OpenChannel();
                return ClientChannel.GetAvailableInstances();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public BELMEVELOutput GetRestBaseAddress()
        {
            try
            {
                OpenChannel();
                return ClientChannel.GetRestBaseAddress();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public BELMEVELOutput GetWorkflowsOperations(string CompanyCode)
        {
            try
            {
                OpenChannel();
                return ClientChannel.GetWorkflowsOperations(ServerInstance, CompanyCode);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

	public BELMEVELOutput GetAllWorkflows(string CompanyCode)
        {
            try
            {
                OpenChannel();
                return ClientChannel.GetAllWorkflows(ServerInstance, CompanyCode);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public BELMEVELOutput GetWorkflowOperations(string WorkflowName, string CompanyCode)
        {
            try
            {
                OpenChannel();
                return ClientChannel.GetWorkflowOperations(ServerInstance, WorkflowName, CompanyCode);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public BELMEVELOutput GetWorkflowOperationParameters(string WorkflowName, string OperationName, string CompanyCode)
        {
            try
            {
                OpenChannel();
                return ClientChannel.GetWorkflowOperationParameters(ServerInstance, WorkflowName, OperationName, CompanyCode);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public BELMEVELOutput GetCurrentState(string WorkflowName, string KeyId, string CompanyCode)
        {
            try
            {
                OpenChannel();
                return ClientChannel.GetCurrentState(ServerInstance, WorkflowName, KeyId, CompanyCode);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// This and the next three methods get their answer as a stream and return it as a string.
        /// </summary>
        public string CurrentActivity(string WorkflowName, string KeyId, string CompanyCode)
        {
            try
            {
                OpenChannel();
                return GetStringFromStream(ClientChannel.CurrentActivity(ServerInstance, WorkflowName, KeyId, CompanyCode));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string CurrentActivityStatus(string WorkflowName, string KeyId, string CompanyCode)
        {
            try
            {
                OpenChannel();
                return GetStringFromStream(ClientChannel.CurrentActivityStatus(ServerInstance, WorkflowName, KeyId, CompanyCode));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string GetWorkflowVariable(string WorkflowName, string KeyId, string VariableName, string CompanyCode)
        {
            try
            {
                OpenChannel();
                return GetStringFromStream(ClientChannel.GetWorkflowVariable(ServerInstance, WorkflowName, KeyId, VariableName, CompanyCode));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string GetWorkflowTrackingXml(string WorkflowName, string KeyId, string CompanyCode)
        {
            try
            {
                OpenChannel();
                return GetStringFromStream(ClientChannel.GetWorkflowTrackingXml(ServerInstance, WorkflowName, KeyId, CompanyCode));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Asks the service whether the caller may run an operation. Secured is sent as "True" or
        /// "False".
        /// </summary>
        public bool CanCallOperation(string WorkflowName, string OperationName, string CompanyCode, string ENetGuid, string Operator, string RoleId, bool Secured)
        {
            try
            {
                OpenChannel();
                bool result = false;
                // The answer is parsed as a Boolean. Text that is not "true" or "false" (in any
                // case, with surrounding whitespace allowed) makes TryParse fail, and the result
                // stays false.
                Boolean.TryParse(GetStringFromStream(ClientChannel.CanCallOperation(ServerInstance, WorkflowName, OperationName, CompanyCode, ENetGuid, Operator, RoleId, Secured.ToString())), out result);

                return result;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public BELMEVELOutput GetWorkflowInstanceInCurrentActivity(string CompanyCode, string WorkflowName, string CurrentActivity, string Status)
        {
            try
            {
                OpenChannel();
                return ClientChannel.GetWorkflowInstanceInCurrentActivity(ServerInstance, CompanyCode, WorkflowName, CurrentActivity, Status);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public BELMEVELOutput GetLatestTrackingDetailVariables(string CompanyCode, string WorkflowName, string KeyId)
        {
            try
            {
                OpenChannel();
                return ClientChannel.GetLatestTrackingDetailVariables(ServerInstance, CompanyCode, WorkflowName, KeyId);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The stream is returned unread, so the caller has to read and dispose it.
        /// </summary>
        public Stream GetWorkflowInstancesXml(string WorkflowName, string CompanyCode, string Filter, string VariablesIncluded)
        {
            try
            {
                OpenChannel();
                return ClientChannel.GetWorkflowInstancesXml(ServerInstance, WorkflowName, CompanyCode, Filter, VariablesIncluded);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Closes the channel, then closes the factory if it is open and aborts it otherwise. If
        /// any step throws, the factory is aborted; an error from that abort is passed on to the
        /// caller.
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                if (ClientChannelFactory != null)
                {
                    if (ClientChannel != null)
                    {
                        ((ICommunicationObject)ClientChannel).Close();
                    }

                    // A factory in any state other than Opened, such as Faulted, cannot be closed
                    // gracefully, so it is aborted instead.
                    if (ClientChannelFactory.State == CommunicationState.Opened)
                    {
                        ClientChannelFactory.Close();
                    }
                    else
                    {
                        ClientChannelFactory.Abort();
                    }
                }
            }
            catch (Exception)
            {
                // The error from the graceful close is dropped here; only an error from Abort
                // reaches the caller.
                try
                {
                    ClientChannelFactory.Abort();
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
        }

        /// <summary>
        /// Dispose only closes the connection, so a using block over this class closes the channel
        /// and factory when it ends.
        /// </summary>
        public void Dispose()
        {
            CloseConnection();
        }
    }
}
