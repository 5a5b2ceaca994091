// Stand-in for Gemstone.PQDS (the Gemstone library is not served here): only the members that the
// form calls. Metadata lines come first, each "key,value,unit,type,note"; the data section starts at
// the line whose first field is "waveform-data".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Gemstone.PQDS
{
    public enum PQDSMetaDataType
    {
        Numeric,
        Enumeration,
        Binary,
        AlphaNumeric,
        Text
    }

    public class MetaDataTag
    {
        private readonly string m_type;

        public MetaDataTag(string key, string rawValue, string unit, string type)
        {
            Key = key;
            RawValue = rawValue;
            Unit = unit;
            m_type = type;
        }

        public string Key { get; }
        public string RawValue { get; }
        public string Unit { get; }

        public PQDSMetaDataType Type()
        {
            switch (m_type)
            {
                case "N": return PQDSMetaDataType.Numeric;
                case "E": return PQDSMetaDataType.Enumeration;
                case "B": return PQDSMetaDataType.Binary;
                case "A": return PQDSMetaDataType.AlphaNumeric;
                default: return PQDSMetaDataType.Text;
            }
        }
    }

    public class PQDSFile
    {
        public List<MetaDataTag> MetaData { get; } = new List<MetaDataTag>();

        /// <summary>
        /// Reads the metadata tags; throws when the file has no waveform-data header.
        /// </summary>
        public void ReadFromFile(string fileName)
        {
            foreach (string line in File.ReadLines(fileName))
            {
                string[] fields = line.Split(',').Select(field => field.Trim().Trim('"')).ToArray();

                if (fields[0].Equals("waveform-data", StringComparison.OrdinalIgnoreCase))
                    return;

                if (fields.Length >= 5)
                    MetaData.Add(new MetaDataTag(fields[0], fields[1], fields[2], fields[3]));
            }
            throw new InvalidDataException($"{fileName} is not a PQDS file: it has no waveform-data header");
        }
    }
}
