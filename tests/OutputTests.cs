/*
 * Unit tests of the output types and helpers with no service involved. ToStream must write XML
 * that starts with a stylesheet processing instruction whose href climbs one ../ per level,
 * followed by the root tag. That root must carry the BaseAddress attribute. The type converters
 * must round-trip both output types through strings. BinarySerializationHelper must read back a
 * SerializableDictionary it wrote, and refuse a file holding another type.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using GarviRio;
using Xunit;

namespace GarviRio.Tests
{
    public class OutputTests
    {
        // The message names the data contract namespace in quotes, so BaseAddress must still go on the root.
        private const string Message = "see \"http://xsd.belmevel.com/GarviRio\"";

        private static XmlDocument Load(Stream stream, string stylesheetInstruction)
        {
            // The text is read whole before parsing because StartsWith checks the raw prefix,
            // which XmlDocument would not keep as written.
            string xml = new StreamReader(stream).ReadToEnd();
            Assert.StartsWith(stylesheetInstruction, xml);
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            Assert.Equal("http://localhost:8731/Workflow/", document.DocumentElement.GetAttribute("BaseAddress"));
            Assert.Equal(Message, document.DocumentElement["Message"].InnerText);
            return document;
        }

        [Fact]
        public void ToStreamNamesItsStylesheetAndBaseAddress()
        {
            BELMEVELOutput output = new BELMEVELOutput { Message = Message, IsError = true };
            // The argument sets the depth of the stylesheet path: 1 gives
            // ../BELMEVELOutputTransform.xsl. IsError is written in XML boolean form, lower-case
            // true.
            XmlDocument document = Load(output.ToStream(1), "<?xml-stylesheet type='text/xsl' href='../BELMEVELOutputTransform.xsl' ?><BELMEVELOutput ");
            Assert.Equal("true", document.DocumentElement["IsError"].InnerText);

            BELMEVELListOutput list = new BELMEVELListOutput { Message = Message };
            list.ListOutput.Add("first");
            list.ListOutput.Add("second");
            // Depth 2 gives ../../ for the list transform. The InnerText of ListOutput joins the
            // item texts with nothing between, hence firstsecond.
            document = Load(list.ToStream(2), "<?xml-stylesheet type='text/xsl' href='../../BELMEVELListOutputTransform.xsl' ?><BELMEVELListOutput ");
            Assert.Equal("firstsecond", document.DocumentElement["ListOutput"].InnerText);
        }

        [Fact]
        public void ConvertersRoundTripThroughStrings()
        {
            // The markup characters check that the converter's string form escapes the message and
            // restores it.
            BELMEVELOutput output = new BELMEVELOutput { Message = "a < b & c", IsError = true };
            TypeConverter converter = TypeDescriptor.GetConverter(typeof(BELMEVELOutput));
            // The culture-less overloads pass a null culture.
            BELMEVELOutput back = (BELMEVELOutput)converter.ConvertFromString(converter.ConvertToString(null, null, output));
            Assert.Equal(output.Message, back.Message);
            Assert.True(back.IsError);

            BELMEVELListOutput list = new BELMEVELListOutput { Message = "list" };
            list.ListOutput.Add("one");
            list.ListOutput.Add("two");
            converter = TypeDescriptor.GetConverter(typeof(BELMEVELListOutput));
            BELMEVELListOutput listBack = (BELMEVELListOutput)converter.ConvertFromString(converter.ConvertToString(null, null, list));
            Assert.Equal("list", listBack.Message);
            // IsError was never set, so it must come back as its default false.
            Assert.False(listBack.IsError);
            Assert.Equal(new[] { "one", "two" }, listBack.ListOutput);
        }

        [Fact]
        public void BinaryFileKeepsTheDictionaryAndRefusesOtherTypes()
        {
            string path = Path.GetTempFileName();
            try
            {
                SerializableDictionary dictionary = new SerializableDictionary();
                dictionary.Add("first", Guid.NewGuid());
                dictionary.Add("second", Guid.NewGuid());
                BinarySerializationHelper.WriteToFile(path, dictionary);
                Assert.Equal(dictionary, BinarySerializationHelper.ReadFromFile(path));

                // The temp file is overwritten with a BinaryFormatter payload of a List<string>.
                // ReadFromFile is expected to throw SerializationException rather than return it.
                using (FileStream file = File.Create(path))
                    new BinaryFormatter().Serialize(file, new System.Collections.Generic.List<string> { "other" });
                Assert.Throws<SerializationException>(() => BinarySerializationHelper.ReadFromFile(path));
            }
            finally
            {
                // GetTempFileName already created the file, so it is deleted even when an
                // assertion fails.
                File.Delete(path);
            }
        }
    }
}
