/*
 * Reads a comma-separated file of type, id and record id rows, holding one row ahead so callers
 * can ask for each episode's record id in turn. Each GetRecId call consumes at most one matching
 * row, so lookups must come in the file's own row order.
 */
using System;
using System.IO;

namespace DORDENEX.Casemix360.DRGGrouper
{
    public class ForlReader
    {
        internal StreamReader stream;
        internal string LastLoadedRow, LastLoadedRowKey;
        
        public ForlReader(StreamReader stream)
        {
            this.stream = stream;
            this.LastLoadedRow = "";
            this.LastLoadedRowKey = "";
        }
        /// <summary>
        /// Example: rows A,1,10 then A,2,20. GetRecId("A","1") loads the first row, returns 10 and
        /// buffers the second. GetRecId("A","2") then finds the stream ended but the buffered key
        /// matching, returns 20 and clears the row. A non-matching key returns blank and keeps the
        /// row buffered.
        /// </summary>
        public string GetRecId(string forlType, string forlid)
        {
            string recId = "";
            string currentFileKey = forlType + "_" + forlid;
            if (stream.EndOfStream && currentFileKey.Equals(LastLoadedRowKey) && !string.Equals(LastLoadedRow, ""))
            {
                recId = LastLoadedRow.Split(',')[2];
                LastLoadedRow = "";
            }
            else if (stream.EndOfStream)
            {
                //If file is ended then return recId as blank.
                recId = "";
            }
            if (!stream.EndOfStream && string.IsNullOrEmpty(LastLoadedRowKey))
            {
                LastLoadedRow = stream.ReadLine();
                string[] forlData = LastLoadedRow.Split(',');
                LastLoadedRowKey = forlData.Length != 3 ? "" : forlData[0] + "_" + forlData[1];
                if (currentFileKey.Equals(LastLoadedRowKey))
                {
                    recId = LastLoadedRow.Split(',')[2];
                    // The file's last row is handed out here, so the next call must not hand it
                    // out again.
                    if (stream.EndOfStream)
                    {
                        LastLoadedRow = "";
                    }
                }
            }
            if (!stream.EndOfStream && currentFileKey.Equals(LastLoadedRowKey))
            {
                recId = LastLoadedRow.Split(',')[2];
                LastLoadedRow = stream.ReadLine();
                string[] forlData = LastLoadedRow.Split(',');
                LastLoadedRowKey = forlData.Length != 3 ? "": forlData[0] + "_" + forlData[1];
            }
            return recId;
        }
    }
}
