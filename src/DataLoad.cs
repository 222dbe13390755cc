/*
 * Turns a stay CSV plus diagnosis and procedure CSVs into Stam objects, and separately builds the
 * Codes grouping table from a JSON file. parseRec walks the stay file lazily. For each stay it
 * pulls that record's rows from the diagnosis and procedure readers through one-row lookahead
 * buffers held in static fields, so those files must be grouped by record id in the same order the
 * stays ask for them. When a fourth forl file is given, a stay without a record id becomes one
 * stay per record id the ForlReader returns, the extras attached as siblings. The write methods
 * emit a stay's codes as CSV rows, and LoadGroupCodes does not touch the stream state.
 */
using DORDENEX.Casemix360.DRGGrouper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DORDENEX.Casemix360.DRGGrouper
{
    /// <summary>
    /// All members are static, so the lookahead buffers and the temporary list are shared by every
    /// caller in the process and only one set of input readers can be walked at a time.
    /// </summary>
    class DataLoad
    {
        /// <summary>
        /// Key (first CSV field) and text of the diagnosis row read ahead but not yet handed out; a
        /// null or empty key tells GetDiagnoseOrig to read a fresh row, and it is set to empty once
        /// the stream is exhausted.
        /// </summary>
        internal static string LastLoadedDiagRowKey;
        internal static string LastLoadedProcRowKey;
        internal static string LastLoadedDiagRow;
        /// <summary>
        /// LastLoadedProcRow is written by both GetProcedureOrig and GetProcedure; the former
        /// tracks its key in LastLoadedProcKey, the latter in LastLoadedProcRowKey.
        /// </summary>
        internal static string LastLoadedProcRow;
        internal static string LastLoadedProcKey;

        static List<Tuple<string, string, string>> tempDiagList = new List<Tuple<string, string, string>>();
        /// <summary>
        /// Procedure rows read ahead by GetProcedure that belong to record ids not yet requested,
        /// each held as record id, type and code.
        /// </summary>
        static List<Tuple<string, string, string>> tempProcList = new List<Tuple<string, string, string>>();

        public static IEnumerable<Stam> ReadPatientData(string path, List<string> inputFiles)
        {
            // Delegates to PatientData; as with it, nothing is read until the caller starts
            // enumerating.
            return PatientData(path, inputFiles);
        }

        /// <summary>
        /// Every grouping type goes through parseRec with no writers, so the choice of which stays
        /// are yielded is made inside parseRec.
        /// </summary>
        public static IEnumerable<Stam> PatientData(string path, List<string> inputFiles)
        {
            if (Utility.groupingType == "forlcalc" || Utility.groupingType == "forlcalcrec")
            {
                foreach (Stam s in parseRec(path, inputFiles, null, null))
                {
                    yield return s;
                }
            }
            else
            {
                foreach (Stam s in parseRec(path, inputFiles, null, null))
                {
                    yield return s;
                }
            }
        }

        /// <summary>
        /// Iterator: files are opened on the first MoveNext and the stay file is read one line per
        /// step. inputFiles must hold stay, diagnosis and procedure paths in that order, with an
        /// optional fourth forl path; fewer than three entries throws ArgumentOutOfRangeException.
        /// </summary>
        public static IEnumerable<Stam> parseRec(string path, List<string> inputFiles, StreamWriter outcalcdiag, StreamWriter outcalcproc)
        {
            string forlFile = string.Empty;
            string stamFile = inputFiles[0];
            string diagFile = inputFiles[1];
            string procFile = inputFiles[2];
            if (inputFiles.Count > 3)
            {
                forlFile = inputFiles[3];
            }

            StreamReader diagIn = new StreamReader(diagFile);
            StreamReader procIn = new StreamReader(procFile);
            ForlReader forlReader = null;
            StreamReader forlIn = null;
            // The forl reader exists only when a fourth path was given; without it the expansion
            // branch below never runs.
            if (forlFile != string.Empty)
            {
                forlIn = new StreamReader(forlFile);
                forlReader = new ForlReader(forlIn);
            }

            // The readers are disposed when the enumeration ends, is stopped or throws.
            using (diagIn)
            using (procIn)
            using (forlIn)
            using (StreamReader stamIn = new StreamReader(stamFile))
            {
                string line;
                while ((line = stamIn.ReadLine()) != null)
                {
                    // Blank and whitespace-only stay lines are skipped before parsing.
                    if (line.Trim() == string.Empty)
                    {
                        continue;
                    }

                    Stam s = new Stam();
                    s.Parse(line);

                    // A stay that already carries a record id gets its diagnosis and procedure
                    // rows at once. The lookup runs in every grouping type, even those that do not
                    // yield the stay here, because it consumes that record's rows and keeps the
                    // shared readers aligned with later stays.
                    if (s.Recordid >= 0)
                    {
                        List<DiagData> diags = GetDiagOrig(diagIn, s.Recordid.ToString());
                        // Only the first A row becomes the main diagnosis, with an empty string
                        // for none. On this path Diag and Proc are not set; only the split code
                        // lists are filled.
                        DiagData aDiag = diags.FirstOrDefault(x => x.Type == "A");
                        s.ADiag = aDiag == null ? "" : aDiag.Code;
                        s.BDiag = diags.Where(x => x.Type == "B").Select(y => y.Code).ToList();
                        s.TDiag = diags.Where(x => x.Type == "T").Select(y => y.Code).ToList();
                        s.AllDiag = new List<string>();
                        // AllDiag is ordered main diagnosis, then B codes, then T codes, with no
                        // entry for a missing main diagnosis.
                        if (s.ADiag != string.Empty)
                        {
                            s.AllDiag.Add(s.ADiag);
                        }
                        s.AllDiag.AddRange(s.BDiag.Concat(s.TDiag));

                        List<ProcData> procs = GetProcOrig(procIn, s.Recordid.ToString());
                        s.PProc = procs.Where(x => x.Type == "P").Select(y => y.Code).ToList();
                        s.TProc = procs.Where(x => x.Type == "T").Select(y => y.Code).ToList();
                        s.AllProc = new List<string>();
                        s.AllProc.AddRange(s.PProc.Concat(s.TProc));

                        // Only in "rec" and "forlcalcrec" modes are stays with their own record id
                        // yielded; in other modes they are read and dropped.
                        if (Utility.groupingType == "rec" || Utility.groupingType == "forlcalcrec")
                        {
                            yield return s;
                        }
                    }

                    // A record id of -1 marks a stay to be resolved through the forl file by
                    // episode type and id, outside "rec" mode. The first branch never changes
                    // Recordid, so a stay passes through at most one branch, and any other
                    // negative id matches neither and is dropped.
                    if (forlIn != null && s.Recordid == -1 && Utility.groupingType != "rec" && !string.IsNullOrEmpty(s.Episodeid))
                    {
                        List<Stam> siblings = new List<Stam>();
                        bool first = true;
                        // GetRecId is called again with the same episode type and id until it
                        // returns null or empty; each non-empty result is one record id for this
                        // stay.
                        string recId = forlReader.GetRecId(s.Episodetype, s.Episodeid);
                        while (!string.IsNullOrEmpty(recId))
                        {
                            // The first record id is written into the stay itself, which is
                            // flagged IsForl. Unlike the direct path, Diag and Proc keep the full
                            // row lists, while AllDiag and AllProc are left empty.
                            if (first)
                            {
                                s.Recordid = Convert.ToInt64(recId);
                                List<DiagData> diags = GetDiagOrig(diagIn, s.Recordid.ToString());
                                s.Diag = diags;
                                DiagData aDiag = diags.FirstOrDefault(x => x.Type == "A");
                                s.ADiag = aDiag == null ? "" : aDiag.Code;
                                s.BDiag = diags.Where(x => x.Type == "B").Select(y => y.Code).ToList();
                                s.TDiag = diags.Where(x => x.Type == "T").Select(y => y.Code).ToList();
                                s.AllDiag = new List<string>();

                                List<ProcData> procs = GetProcOrig(procIn, s.Recordid.ToString());
                                s.Proc = procs;
                                s.PProc = procs.Where(x => x.Type == "P").Select(y => y.Code).ToList();
                                s.TProc = procs.Where(x => x.Type == "T").Select(y => y.Code).ToList();
                                s.AllProc = new List<string>();

                                first = false;
                                s.IsForl = true;
                            }
                            else
                            {
                                // Each further record id becomes a sibling re-parsed from the same
                                // stay line, so it shares the stay fields but has its own id and
                                // codes. Example: ids 11, 12, 13 give the stay record 11 and
                                // siblings 12 and 13. The lookups use the shared buffers, so these
                                // ids must follow the order of the diagnosis and procedure files.
                                Stam sibling = new Stam();
                                sibling.Parse(line);
                                sibling.Recordid = Convert.ToInt64(recId);
                                List<DiagData> diags = GetDiagOrig(diagIn, sibling.Recordid.ToString());
                                sibling.Diag = diags;
                                DiagData aDiag = diags.FirstOrDefault(x => x.Type == "A");
                                sibling.ADiag = aDiag == null ? "" : aDiag.Code;
                                sibling.BDiag = diags.Where(x => x.Type == "B").Select(y => y.Code).ToList();
                                sibling.TDiag = diags.Where(x => x.Type == "T").Select(y => y.Code).ToList();
                                sibling.AllDiag = new List<string>();

                                List<ProcData> procs = GetProcOrig(procIn, sibling.Recordid.ToString());
                                sibling.Proc = procs;
                                sibling.PProc = procs.Where(x => x.Type == "P").Select(y => y.Code).ToList();
                                sibling.TProc = procs.Where(x => x.Type == "T").Select(y => y.Code).ToList();
                                sibling.AllProc = new List<string>();

                                siblings.Add(sibling);
                            }

                            recId = forlReader.GetRecId(s.Episodetype, s.Episodeid);
                        }

                        // If GetRecId returns nothing on the first call, the stay is still yielded
                        // with Recordid -1, an empty sibling list and its parsed fields unchanged.
                        s.Siblings = siblings;
                        yield return s;
                    }
                }
            }
        }

        /// <summary>
        /// Writes one CSV line per diagnosis as record id, episode type, episode id, type letter
        /// and code: the A row only when ADiag is non-empty, then every B and T code in list order.
        /// Any failure, including a null BDiag or TDiag, is rethrown as an ArgumentException with
        /// fixed message and parameter name, without the original exception attached.
        /// </summary>
        public static void WriteOutCalcDiag(Stam s, StreamWriter outcaldiag)
        {
            try
            {
                if (s.ADiag != null && s.ADiag != "")
                {
                    outcaldiag.WriteLine($"{s.Recordid},{s.Episodetype},{s.Episodeid},A,{s.ADiag}");
                }

                foreach (string bdiag in s.BDiag)
                {
                    outcaldiag.WriteLine($"{s.Recordid},{s.Episodetype},{s.Episodeid},B,{bdiag}");
                }

                foreach (string tdiag in s.TDiag)
                {
                    outcaldiag.WriteLine($"{s.Recordid},{s.Episodetype},{s.Episodeid},T,{tdiag}");
                }
            }
            catch
            {
                throw new ArgumentException("Could not write all diagnoses.", "Exiting program.. ");
            }
        }

        /// <summary>
        /// Same layout for procedures, P rows first and then T rows; a null list or write failure
        /// is rethrown the same way.
        /// </summary>
        public static void WriteOutCalcProc(Stam s, StreamWriter outcalcproc)
        {
            try
            {
                foreach (string pproc in s.PProc)
                {
                    outcalcproc.WriteLine($"{s.Recordid},{s.Episodetype},{s.Episodeid},P,{pproc}");
                }

                foreach (string tproc in s.TProc)
                {
                    outcalcproc.WriteLine($"{s.Recordid},{s.Episodetype},{s.Episodeid},T,{tproc}");
                }
            }
            catch
            {
                throw new ArgumentException("Could not write all procedures.", "Exiting program.. ");
            }
        }

        /// <summary>
        /// Original One - Need Complete Diag file for every single pass
        /// </summary>
        public static List<DiagData> GetDiagOrig(StreamReader diagIn, string lookupkey)
        {
            // Collects consecutive rows whose first field equals lookupkey, splitting each on
            // commas and trimming the second and third fields into Type and Code; a row with fewer
            // than three fields throws. An empty list means the buffered row belongs to another
            // record.
            List<DiagData> d = new List<DiagData>();
            string row = GetDiagnoseOrig(diagIn, lookupkey);
            while (!string.IsNullOrEmpty(row))
            {
                string[] columns = row.Split(',');
                d.Add(new DiagData { Type = columns[1].Trim(), Code = columns[2].Trim() });
                row = GetDiagnoseOrig(diagIn, lookupkey);
            }

            return d;
        }

        /// <summary>
        /// Returns the buffered row when its key matches and reads the next one into the buffer;
        /// otherwise it returns "" and leaves the buffer untouched, so no row is skipped. Example:
        /// rows "5,A,X1", "5,B,X2", "7,A,X3" and key "5": the first call buffers row one, returns
        /// it and buffers row two; the second returns row two and buffers the 7 row; the third sees
        /// key 7 and returns "", so the caller stops with two rows.
        /// </summary>
        public static string GetDiagnoseOrig(StreamReader diagIn, string key)
        {
            string row = "";

            // Refills only when nothing is buffered, which also covers the very first call while
            // the key is still null.
            if (!diagIn.EndOfStream && string.IsNullOrEmpty(LastLoadedDiagRowKey))
            {
                LastLoadedDiagRow = diagIn.ReadLine();
                LastLoadedDiagRowKey = LastLoadedDiagRow.Split(',')[0];
            }

            // Keys are compared as text, so "5" and "05" do not match.
            if (key.Equals(LastLoadedDiagRowKey))
            {
                row = LastLoadedDiagRow;

                if (!diagIn.EndOfStream)
                {
                    LastLoadedDiagRow = diagIn.ReadLine();
                    LastLoadedDiagRowKey = LastLoadedDiagRow.Split(',')[0];
                }
                else
                {
                    // Clearing the key after the last row is handed out means no later lookup can
                    // match. A blank line read ahead also leaves an empty key, so the next call
                    // reads over it.
                    LastLoadedDiagRowKey = "";
                }
            }
            else
            {
                row = "";
            }

            return row;
        }

        /// <summary>
        /// Original One - Need Complete Proc file for every single pass
        /// </summary>
        public static List<ProcData> GetProcOrig(StreamReader procIn, string lookupkey)
        {
            // Procedure counterpart of GetDiagOrig, with the same row layout, merge order and
            // lookahead rules, using the LastLoadedProc fields.
            List<ProcData> d = new List<ProcData>();
            string row = GetProcedureOrig(procIn, lookupkey);
            while (!string.IsNullOrEmpty(row))
            {
                string[] columns = row.Split(',');
                d.Add(new ProcData { Type = columns[1].Trim(), Code = columns[2].Trim() });
                row = GetProcedureOrig(procIn, lookupkey);
            }

            return d;
        }

        public static string GetProcedureOrig(StreamReader procIn, string key)
        {
            string row = "";

            // Same lookahead as GetDiagnoseOrig, keyed by LastLoadedProcKey; the key is cleared
            // once the stream is exhausted.
            if (!procIn.EndOfStream && string.IsNullOrEmpty(LastLoadedProcKey))
            {
                LastLoadedProcRow = procIn.ReadLine();
                LastLoadedProcKey = LastLoadedProcRow.Split(',')[0];
            }

            if (key.Equals(LastLoadedProcKey))
            {
                row = LastLoadedProcRow;

                if (!procIn.EndOfStream)
                {
                    LastLoadedProcRow = procIn.ReadLine();
                    LastLoadedProcKey = LastLoadedProcRow.Split(',')[0];
                }
                else
                {
                    LastLoadedProcKey = "";
                }
            }
            else
            {
                row = "";
            }

            return row;
        }

        /// <summary>
        /// Wraps GetProcedure's tuples into ProcData; unlike GetProcOrig, type and code are not
        /// trimmed.
        /// </summary>
        public static List<ProcData> GetProc(StreamReader procIn, string lookupkey)
        {
            List<ProcData> d = new List<ProcData>();

            List<Tuple<string, string, string>> rows = GetProcedure(procIn, lookupkey);
            foreach (Tuple<string, string, string> row in rows)
            {
                d.Add(new ProcData { Type = row.Item2, Code = row.Item3 });
            }

            return d;
        }

        /// <summary>
        /// Reads ahead while the last read key is numerically at most the requested one, collecting
        /// every row into tempProcList, then takes out and returns the rows for this key.
        /// Convert.ToInt32 of a null key gives 0, so the first call starts reading at once; keys
        /// that are not Int32 numbers throw. Example: last key 5, request 7: rows are read until
        /// one with key 8 arrives; that row waits in tempProcList for a later request.
        /// </summary>
        public static List<Tuple<string, string, string>> GetProcedure(StreamReader procIn, string key)
        {
            List<Tuple<string, string, string>> proc = new List<Tuple<string, string, string>>();

            while (Convert.ToInt32(LastLoadedProcRowKey) <= Convert.ToInt32(key) && !procIn.EndOfStream)
            {
                LastLoadedProcRow = procIn.ReadLine();
                LastLoadedProcRowKey = LastLoadedProcRow.Split(',')[0];
                tempProcList.Add(Tuple.Create(LastLoadedProcRow.Split(',')[0], LastLoadedProcRow.Split(',')[1], LastLoadedProcRow.Split(',')[2]));
            }

            // Now we need to remove record fromt temp file
            proc = tempProcList.Where(x => x.Item1 == key).ToList();
            // Rows are matched by the exact text of their first field, and rows for keys never
            // requested stay in the list.
            tempProcList.RemoveAll(x => x.Item1 == key);

            return proc;
        }

        #region Group_codes_Config

        /// <summary>
        /// Resolves the file name through Utility.GetPathFromAssembly, parses it and publishes the
        /// metadata name and version into Program before building the tables. Every section read
        /// below must be present; a missing one ends in a NullReferenceException.
        /// </summary>
        public static Codes LoadGroupCodes(string flName)
        {

            JToken root = JObject.Parse(File.ReadAllText(Utility.GetPathFromAssembly(flName)));
            JToken metaData = root["Metadata"];
            Program.DRGLogicName = metaData["Name"].ToString();
            Program.DRGLogicVersion = metaData["Version"].ToString();
            Dictionary<string, HashSet<string>> DgAlt = new Dictionary<string, HashSet<string>>();
            Dictionary<string, HashSet<string>> DgCat = new Dictionary<string, HashSet<string>>();
            Dictionary<string, HashSet<string>> DgPROP = new Dictionary<string, HashSet<string>>();
            Dictionary<string, HashSet<string>> OR = new Dictionary<string, HashSet<string>>();
            Dictionary<string, HashSet<string>> PDgProp = new Dictionary<string, HashSet<string>>();
            Dictionary<string, HashSet<string>> ProcProp = new Dictionary<string, HashSet<string>>();
            Dictionary<string, HashSet<string>> TILL = new Dictionary<string, HashSet<string>>();
            Dictionary<string, string> ICD = new Dictionary<string, string>();

            JToken CountingCodes = root["Counting_codes"];
            JToken VarValCodes = root["ReplaceVarvals"];
            JToken ReplaceDiags = root["ReplaceDiags"];

            Dictionary<string, CountingCode> CountingCodesList = new Dictionary<string, CountingCode>();

            // Each counting code maps to an array whose entry 0 holds the operator as its first
            // property, plus an "elements" list of ranges when that entry has more properties;
            // every later entry becomes a Counter.
            foreach (KeyValuePair<string, JToken> prop in (JObject)CountingCodes)
            {
                CountingCode cc = new CountingCode();

                List<Counter> counterList = new List<Counter>();

                for (int i = 0; i < prop.Value.Count(); i++)
                {
                    string opKey = string.Empty;
                    string opValue = string.Empty;

                    if (i == 0)
                    {
                        opKey = ((JProperty)prop.Value[i].First).Name;
                        opValue = ((JProperty)prop.Value[i].First).Value.ToString();
                        cc.Operator = new Operators { Key = opKey, Value = opValue };

                        // A range item with several entries becomes an ArrayRangeElement of their
                        // text. A single entry is stripped of brackets and read as "low-high" for
                        // MultiValueRangeElement, comma-separated for ArrayRangeElement, or else
                        // one value. Example: "[X10-X19]" gives MultiValueRangeElement("X10",
                        // "X19"); with more dashes only the first two parts are used.
                        if (prop.Value[i].Count() > 1)
                        {
                            var rangeElements = prop.Value[i]["elements"].ToArray();
                            cc.RangeElements = new List<IRangeElement>();
                            foreach (var item in rangeElements)
                            {
                                if (item.Count() > 1)
                                {
                                    cc.RangeElements.Add(new ArrayRangeElement(string.Join(",", item).Split(',')));
                                }
                                else
                                {
                                    var range = item[0].ToString().Replace("[", "").Replace("]", "").Trim();

                                    if (range.Contains('-'))
                                    {
                                        string[] values = range.Split('-');
                                        cc.RangeElements.Add(new MultiValueRangeElement(values[0].Trim(), values[1].Trim()));
                                    }
                                    else if (range.Contains(','))
                                    {
                                        cc.RangeElements.Add(new ArrayRangeElement(range.Split(',')));
                                    }
                                    else
                                    {
                                        cc.RangeElements.Add(new SingleValueRangeElement(range));
                                    }
                                }
                            }
                            // cc.Elements is reassigned to counterList at the end of every pass,
                            // so after the loop it always holds the counters, an empty list when
                            // the array has only the operator entry.
                            cc.Elements = null;
                        }
                    }
                    else
                    {
                        opKey = ((JProperty)prop.Value[i].First).Name;
                        opValue = ((JProperty)prop.Value[i].First).Value.ToString();

                        Counter counter = new Counter();
                        counter.CountOperator = new Operators { Key = opKey, Value = opValue };

                        // Counter elements are cast to JValue, so each must be a scalar; brackets
                        // are stripped from its text.
                        var elements = prop.Value[i]["elements"].ToArray();
                        List<string> counterElements = new List<string>();

                        foreach (var item in elements)
                        {
                            counterElements.Add(((JValue)item).Value.ToString().Replace("[", "").Replace("]", "").Trim());
                        }
                        counter.CounterElements = counterElements;

                        counterList.Add(counter);
                    }

                    cc.Elements = counterList;
                }

                CountingCodesList.Add(prop.Key, cc);
            }

            // Each GROUP_CODES section maps a group name to its codes; ToObject into a HashSet
            // drops codes repeated within one group.
            foreach (KeyValuePair<string, JToken> prop in (JObject)root["GROUP_CODES"]["DGALT"])
            {
                DgAlt.Add(prop.Key, prop.Value.ToObject<HashSet<string>>());
            }

            foreach (KeyValuePair<string, JToken> prop in (JObject)root["GROUP_CODES"]["DGCAT"])
            {
                DgCat.Add(prop.Key, prop.Value.ToObject<HashSet<string>>());
            }

            foreach (KeyValuePair<string, JToken> prop in (JObject)root["GROUP_CODES"]["DGPROP"])
            {
                DgPROP.Add(prop.Key, prop.Value.ToObject<HashSet<string>>());
            }

            // POR and DOR are merged into one OR table, a DOR group that already exists from POR
            // adding its codes to that set. Example: POR {"G":["a"]} and DOR {"G":["b"],"H":["c"]}
            // give G = {a, b} and H = {c}.
            foreach (KeyValuePair<string, JToken> prop in (JObject)root["GROUP_CODES"]["POR"])
            {
                OR.Add(prop.Key, prop.Value.ToObject<HashSet<string>>());
            }

            foreach (KeyValuePair<string, JToken> prop in (JObject)root["GROUP_CODES"]["DOR"])
            {
                if (OR.ContainsKey(prop.Key))
                {
                    var proc = OR[prop.Key];
                    foreach (string p in prop.Value.ToObject<HashSet<string>>())
                    {
                        proc.Add(p);
                    }
                    OR[prop.Key] = proc;
                }
                else
                {
                    OR.Add(prop.Key, prop.Value.ToObject<HashSet<string>>());
                }
            }

            foreach (KeyValuePair<string, JToken> prop in (JObject)root["GROUP_CODES"]["PDGPROP"])
            {
                PDgProp.Add(prop.Key, prop.Value.ToObject<HashSet<string>>());
            }

            foreach (KeyValuePair<string, JToken> prop in (JObject)root["GROUP_CODES"]["PROCPROP"])
            {
                ProcProp.Add(prop.Key, prop.Value.ToObject<HashSet<string>>());
            }

            foreach (KeyValuePair<string, JToken> prop in (JObject)root["GROUP_CODES"]["TILL"])
            {
                TILL.Add(prop.Key, prop.Value.ToObject<HashSet<string>>());
            }

            // Every code of every ICD group is stored as both key and value, so the result acts as
            // one set across all groups; Add throws ArgumentException if a code appears twice
            // anywhere in the section.
            foreach (KeyValuePair<string, JToken> prop in (JObject)root["GROUP_CODES"]["ICD"])
            {
                // Group_codes.json,[{'key':'value'}]
                for (int i = 0; i < prop.Value.Count(); i++)
                {
                    //Add key & value
                    ICD.Add(prop.Value[i].ToString(), prop.Value[i].ToString());
                }
            }

            Dictionary<string, List<string>> CCParentCodes = new Dictionary<string, List<string>>();


            Dictionary<string, List<string>> varval = new Dictionary<string, List<string>>();

            { // Read varval replacements into a list of strings {varval number {repeat, orig, new}}
                // Entries are keyed by position, "varval0", "varval1" and so on in file order, so
                // reordering the JSON changes the keys. Each list holds repeat, find_code and
                // replace_code in that order.
                int variableVal = 0;
                foreach (var item in VarValCodes)
                {
                    var elements = ((JObject)item).GetValue("elements");
                    List<string> reps = new List<string>();
                    reps.Add(elements["repeat"].ToString());
                    reps.Add(elements["find_code"].ToString());
                    reps.Add(elements["replace_code"].ToString());
                    varval.Add("varval" + variableVal, reps);
                    variableVal++;
                }

            }
            // Read replace diagnoses into a dictionary of lists

            List<ReplaceDiag> replaceDiags = new List<ReplaceDiag>();
            List<string> adiagList = new List<string>();
            {
                string currAdiag = string.Empty;
                // Each listed tdiag yields its own ReplaceDiag carrying the entry's adiag and
                // replacement code.
                foreach (var item in ReplaceDiags)
                {
                    var elements = ((JObject)item).GetValue("elements");
                    var adiag = elements["adiag"].ToString();
                    var replacementDiag = elements["replace_code"].ToString();

                    foreach (var tdiag in elements["tdiag"])
                    {
                        replaceDiags.Add(new ReplaceDiag { adiag = adiag, rdiag = replacementDiag, tdiag = tdiag.ToString() });
                    }

                    // Only an adiag equal to the one just before it is skipped, so entries A, A,
                    // B, A give the list A, B, A.
                    if (adiag != currAdiag)
                    {
                        adiagList.Add(adiag);
                        currAdiag = adiag;
                    }
                }
            }


            // Inverts ProcProp into a lookup from each code to every property key whose set
            // contains it; a code in properties P1 and P2 maps to both, and an unknown code gives
            // an empty sequence.
            var reversed = from pair in ProcProp
                           from value in pair.Value
                           select new { pair.Key, value };
            var ProcPropReversed = reversed.ToLookup(pair => pair.value, pair => pair.Key);

            // CCParentCodes goes in as an empty dictionary. Nulling the locals afterwards only
            // clears these variables; the Codes object keeps its own references to the same
            // dictionaries.
            Codes codes = new Codes { DGAlt = DgAlt, DGCat = DgCat, DGPROP = DgPROP, OR = OR, PDGPROP = PDgProp, PROCPROP = ProcProp, TILL = TILL, ICD = ICD, CCList = CountingCodesList, CCParentCodes = CCParentCodes, Varval = varval, ProcPropReversed = ProcPropReversed, ReplaceDiags = replaceDiags, ReplaceDiagsParent = adiagList };
            DgAlt = null;
            DgCat = null;
            DgPROP = null;
            OR = null;
            PDgProp = null;
            ProcProp = null;
            TILL = null;
            CountingCodesList = null;
            ICD = null;
            return codes;
        }

        #endregion
    }
}
