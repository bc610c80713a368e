// Stand-in for the document server behind TheAPI: its data lives in the folder named by the
// environment variable THEREFORE_STORE, as store.xml (users, keyword dictionaries, categories, case
// definitions, documents) with the documents' stream files beside it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Therefore.API
{
    [XmlRoot("Store")]
    public class StoreData
    {
        [XmlArrayItem("User")] public List<StoreUser> Users { get; set; } = new List<StoreUser>();
        [XmlArrayItem("Dictionary")] public List<StoreDictionary> KeywordDictionaries { get; set; } = new List<StoreDictionary>();
        [XmlArrayItem("Category")] public List<TheCategory> Categories { get; set; } = new List<TheCategory>();
        [XmlArrayItem("CaseDefinition")] public List<TheCaseDefinition> CaseDefinitions { get; set; } = new List<TheCaseDefinition>();
        [XmlArrayItem("Document")] public List<StoreDocument> Documents { get; set; } = new List<StoreDocument>();

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(StoreData));

        internal static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("THEREFORE_STORE");
                if (string.IsNullOrEmpty(folder)) throw new Exception("THEREFORE_STORE is not set: point it at a store folder");
                if (!File.Exists(Path.Combine(folder, "store.xml"))) throw new Exception($"No store.xml in the store folder '{folder}'");
                return folder;
            }
        }

        public static StoreData Load()
        {
            using (var stream = File.OpenRead(Path.Combine(Folder, "store.xml")))
            {
                return (StoreData)Serializer.Deserialize(stream);
            }
        }

        internal void Save()
        {
            using (var stream = File.Create(Path.Combine(Folder, "store.xml")))
            {
                Serializer.Serialize(stream, this);
            }
        }
    }

    public class StoreUser
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Password { get; set; }
    }

    public class StoreDictionary
    {
        [XmlAttribute] public int TypeNo { get; set; }
        [XmlElement("Keyword")] public List<TheKeyword> Keywords { get; set; } = new List<TheKeyword>();
    }

    public class StoreDocument
    {
        [XmlAttribute] public int No { get; set; }
        [XmlAttribute] public int Category { get; set; }
        [XmlAttribute] public int Version { get; set; } = 1;
        [XmlAttribute] public string CheckedOutBy { get; set; }
        [XmlAttribute] public string Comment { get; set; }
        [XmlElement("Stream")] public List<StoreStream> Streams { get; set; } = new List<StoreStream>();
        [XmlElement("Value")] public List<StoreValue> Values { get; set; } = new List<StoreValue>();

        public string Title => Streams.Count > 0 ? Streams[0].Name : "";
    }

    /// <summary>
    /// Name is the file's own name; File is the name it is kept under in the store folder.
    /// </summary>
    public class StoreStream
    {
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string File { get; set; }
    }

    /// <summary>
    /// Row is 0 for a plain field and 1, 2, ... for a table's rows; a multiple keyword field has one
    /// value per keyword id.
    /// </summary>
    public class StoreValue
    {
        [XmlAttribute] public string Col { get; set; }
        [XmlAttribute] public int Row { get; set; }
        [XmlText] public string Text { get; set; }
    }
}
