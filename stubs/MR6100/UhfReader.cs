// The plain simulated UHF long-range reader behind the MR6100 stand-in (the reader UHFControler
// drives, which can't be had here), kept in an XML settings file. The file is named by the
// environment variable MR6100_READER; without it, mr6100reader.xml in the program's folder (copied
// from stubs/MR6100) is used.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace MR6100Api
{
    public class UhfReaderState
    {
        public string Address = "127.0.0.1";
        public int Port = 100;
        public byte FirmwareMajor;
        public byte FirmwareMinor;
        /// <summary>The tags in the reader's field, each the 14-byte row it hands out, in hex.</summary>
        public List<string> Tags = new List<string>();

        public static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("MR6100_READER");
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mr6100reader.xml")
                    : path;
            }
        }

        public static UhfReaderState Load()
        {
            using (var stream = File.OpenRead(FilePath))
                return (UhfReaderState)new XmlSerializer(typeof(UhfReaderState)).Deserialize(stream);
        }
    }
}
