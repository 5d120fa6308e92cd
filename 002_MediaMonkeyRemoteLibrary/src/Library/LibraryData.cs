/*
 * Identifies a library item by DataType and Id for GetJsonContents, with an extra string.
 */
using System;
using MediaMonkey_Remote_Library.Enums;

namespace MediaMonkey_Remote_Library.Library
{
    public class LibraryData
    {
        public DataType Type { get; set; }
        public string Id { get; set; }
        public string Extra { get; set; }
    }
}
