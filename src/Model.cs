using System;
using Gemstone.Data.Model;

namespace DisturbanceLibraryLoaderAndSynchronizationApplication.Model
{
    /// <summary>
    /// Catalog record of an imported PQDS file or a prepositioned zip.
    /// </summary>
    public class File
    {
        [PrimaryKey(true)]
        public int ID { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public DateTime ProcessedDate { get; set; }
        public int FileHash { get; set; }
        public bool Processed { get; set; }
        public bool PrepositionedZip { get; set; }
    }
}

namespace DisturbanceLibraryLoaderAndSynchronizationApplication
{
    /// <summary>
    /// A metadata tag name, shared by every file that carries it.
    /// </summary>
    public class AdditionalField
    {
        [PrimaryKey(true)]
        public int ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// The value of one metadata tag in one file.
    /// </summary>
    public class AdditionalFieldValue
    {
        [PrimaryKey(true)]
        public int ID { get; set; }
        public int FileID { get; set; }
        public int AdditionalFieldID { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
        public string Units { get; set; }
    }
}
