/*
 * Holds the grouper's data shapes: CSV row types for stays, diagnoses, procedures and linked
 * episodes, the JSON shapes of the grouping logic, the code set loaded from Groupcodes.json, and
 * the diagram and decision tree node types. Stam is the working record of one stay, filled from
 * its CSV row, with further properties for diagnoses, procedures, derived code lists and siblings
 * that Parse and FromCsv leave unset. The range element classes let a code test be a D-code range,
 * a set of values or a single value, all behind IRangeElement.Matches.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DORDENEX.Casemix360.DRGGrouper
{
    class Model
    {
    }

    public class Role
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Parse and FromCsv fill only the eleven CSV fields; every list, set and sibling property
    /// stays null until other code assigns it.
    /// </summary>
    public class Stam
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        public long Recordid { get; set; }

        public string Episodetype { get; set; }

        public string Episodeid { get; set; }

        public string Gender { get; set; }

        public int Age { get; set; }

        public string Duration { get; set; }

        public string AdmissionStatus { get; set; }

        public int LOS { get; set; }

        public string Discdisp { get; set; }

        public string AdmissionType { get; set; }

        public string ContactReason { get; set; }

        public List<DiagData> Diag { get; set; }

        public List<ProcData> Proc { get; set; }

        public List<ForlData> Forl { get; set; }

        public int MDC { get; set; }

        public List<string> AllDiag { get; set; }

        public string ADiag { get; set; }

        public List<string> BDiag { get; set; }

        public List<string> TDiag { get; set; }

        public List<string> AllProc { get; set; }

        public List<string> PProc { get; set; }

        public List<string> TProc { get; set; }
        /// <summary>
        /// ISet properties keep each value once, however often it is added.
        /// </summary>
        public ISet<string> ExtraVarVals { get; set; }
        public ISet<string> CountingCodeVarVals { get; set; }
        public List<Stam> Siblings { get; set; }
        public bool IsForl { get; set; }

        /// <summary>
        /// Fills this instance from an eleven-field comma-separated row and returns it. Empty
        /// Recordid, Age or LOS fields become -1, so a row like 7,A,1,F,,... gives Age -1. Any
        /// error, such as fewer than eleven fields or non-numeric text, is logged, and the partly
        /// filled instance is still returned with the fields set before the failure.
        /// </summary>
        public Stam Parse(string csvLine)
        {
            try
            {
                string[] values = csvLine.Split(',');

                this.Recordid = values[0] == String.Empty ? -1 : Convert.ToInt64(values[0]);
                this.Episodetype = values[1];
                this.Episodeid = values[2];
                this.Gender = values[3];
                this.Age = values[4] == String.Empty ? -1 : Convert.ToInt32(values[4]);
                this.Duration = values[5];
                this.AdmissionStatus = values[6];
                this.LOS = values[7] == String.Empty ? -1 : Convert.ToInt32(values[7]);
                this.Discdisp = values[8];
                this.AdmissionType = values[9];
                this.ContactReason = values[10];
            }
            catch(Exception ex)
            {
                // Recordid is whatever was set before the failure, still 0 on a fresh instance if
                // the first field failed to convert.
                log.Error("Error in Stam data load for Recordid=" + Recordid.ToString(), ex);
            }

            return this;
        }

        /// <summary>
        /// Strict form of Parse: there are no -1 defaults for empty numeric fields and no catch, so
        /// an empty or non-numeric Recordid, Age or LOS, or a row under eleven fields, throws to
        /// the caller.
        /// </summary>
        public static Stam FromCsv(string csvLine)
        {
            string[] values = csvLine.Split(',');

            Stam stam = new Stam();

            stam.Recordid = Convert.ToInt64(values[0]);
            stam.Episodetype = values[1];
            stam.Episodeid = values[2];
            stam.Gender = values[3];
            stam.Age = Convert.ToInt32(values[4]);
            stam.Duration = values[5];
            stam.AdmissionStatus = values[6];
            stam.LOS = Convert.ToInt32(values[7]);
            stam.Discdisp = values[8];
            stam.AdmissionType = values[9];
            stam.ContactReason = values[10];

            return stam;
        }
    }
    /// <summary>
    /// Same fields as Stam, except that LOS is kept as text here.
    /// </summary>
    public sealed class StamMap
    {
        public long Recordid { get; set; }

        public string Episodetype { get; set; }

        public string Episodeid { get; set; }

        public string Gender { get; set; }

        public int Age { get; set; }

        public string Duration { get; set; }

        public string AdmissionStatus { get; set; }

        public string LOS { get; set; }

        public string Discdisp { get; set; }

        public string AdmissionType { get; set; }

        public string ContactReason { get; set; }
    }

    public class DiagData
    {
        public string Type { get; set; }

        public string Code { get; set; }
    }

    public class ProcData
    {
        public string Type { get; set; }

        public string Code { get; set; }
    }

    public class ForlData
    {
        public string Episodetype { get; set; }

        public string Episodeid { get; set; }
    }

    public class drglogik
    {
        [JsonProperty("Metadata")]
        public Metadata Metadata { get; set; }

        [JsonProperty("DRG_Logic")]
        public DrgLogic[] DrgLogic { get; set; }
    }
    public class Metadata
    {
        [JsonProperty("Name")]
        public string Name { get; set; }

        /// <summary>
        /// The JSON key is lowercase version here, unlike the Version key bound in DrgLogic.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("editor_name")]
        public string EditorName { get; set; }
    }
    
    public class DrgLogic
    {
        [JsonProperty("Version", NullValueHandling = NullValueHandling.Ignore)]
        public Version Version { get; set; }

        [JsonProperty("Rules", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string>[] Rules { get; set; }


    }

    public class CountingCode 
    {
        public Operators Operator { get; set; }
        public List<IRangeElement> RangeElements { get; set; }
        public List<Counter> Elements { get; set; }
    }

    /// <summary>
    /// A code test held in CountingCode.RangeElements and used by Parser.ProcCountingCodes.
    /// </summary>
    public interface IRangeElement
    {
        bool Matches(string code);
    }

    /// <summary>
    /// Matches codes in an inclusive range by comparing only characters 1 to 3 with the lower
    /// bound; the upper bound is stored as a distance from it.
    /// </summary>
    public class MultiValueRangeElement: IRangeElement
    {

         private readonly string lower;
         private readonly int upperDistance;

        public MultiValueRangeElement(string lower, string upper)
        {
             this.lower = lower;
             this.upperDistance = CalculateDistanceToLower(upper);
        }

        /// <summary>
        /// Combines the per-character differences at positions 1 to 3 as decimal places. With lower
        /// D100 and upper D125: ((1-1)*10+(2-0))*10+(5-0)=25. D112 gives 12, inside 0..25; D130
        /// gives 30, outside. Both strings need at least four characters; character 0 and anything
        /// past position 3 are ignored.
        /// </summary>
        private int CalculateDistanceToLower(string value)
        {
            int distanceToLower = 0;
            for (int i = 1; i < 4; i++)
            {
                distanceToLower *= 10;
                distanceToLower += value[i] - lower[i];
            }
            return distanceToLower;

        }


        /// <summary>
        /// Only codes of four or more characters starting with uppercase D are tested, so D1125 is
        /// judged as D112 and any other first letter never matches.
        /// </summary>
        public bool Matches(string code)
        {
            if(code.Length >= 4 && code[0]=='D')
            {
                int codeDistanceToLower = CalculateDistanceToLower(code);
                return codeDistanceToLower >= 0 && codeDistanceToLower <= upperDistance;
            }
            return false;
        }
    }

    /// <summary>
    /// Membership test. Configured values are trimmed and duplicates collapse, but the tested code
    /// is compared as given and case-sensitively, so a code with surrounding spaces does not match.
    /// </summary>
    public class ArrayRangeElement: IRangeElement
    {
        private readonly ISet<string> values;

        public ArrayRangeElement(IEnumerable<string> values)
        {
            this.values = new HashSet<string>(values.Select(v => v.Trim()));
        }
        public bool Matches(string code)
        {
            return values.Contains(code);
        }
    }

    public class SingleValueRangeElement : IRangeElement
    {
        private readonly string value;

        /// <summary>
        /// As with ArrayRangeElement, the stored value is trimmed but the tested code is not.
        /// </summary>
        public SingleValueRangeElement(string value)
        {
            this.value = value.Trim();
        }
        public bool Matches(string code)
        {
            return value.Equals(code);
        }
    }

    public class Counter
    {
        public Operators CountOperator { get; set; }
        public List<string> CounterElements { get; set; }
    }

    public class Operators
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Because this is a struct, assigning or passing it copies the properties, but the
    /// dictionaries, lookups and lists inside are references shared between the copies.
    /// </summary>
    public struct Codes
    {
        public DrgLogic[] rules { get; set; }
        public Dictionary<string, HashSet<string>> DGAlt { get; set; }
        public Dictionary<string, HashSet<string>> DGCat { get; set; }
        public Dictionary<string, HashSet<string>> DGPROP { get; set; }
        public Dictionary<string, HashSet<string>> OR { get; set; }
        public Dictionary<string, HashSet<string>> PDGPROP { get; set; }
        public Dictionary<string, HashSet<string>> PROCPROP { get; set; }
        public Dictionary<string, HashSet<string>> TILL { get; set; }
        public Dictionary<string, string> ICD { get; set; }
        public Dictionary<string,CountingCode> CCList { get; set; }
        public Dictionary<string, List<string>> CCParentCodes { get; set; }
        public Dictionary<string, List<string>> Varval { get; set; }
        /// <summary>
        /// An ILookup can hold several values per key, and indexing a missing key yields an empty
        /// sequence rather than throwing.
        /// </summary>
        public ILookup<string, string> ProcPropReversed { get; set; }
        public ILookup<string, string> DGPropReversed { get; set; }
        public List<ReplaceDiag> ReplaceDiags { get; set; }
        public List<string> ReplaceDiagsParent { get; set; }      
    }

    /// <summary>
    /// For record diagnosis and procedure values
    /// </summary>
    internal class RuleList
    {
        public string Operatr { get; set; }
        public string[] Flds { get; set; }
    }



    /// <summary>
    /// Models for CSV Load
    /// </summary>
    public class Diag
    {
        public long Recordid { get; set; }

        public string Type { get; set; }

        public string Code { get; set; }

        /// <summary>
        /// Reads record id, type and code from the first three fields; extra fields are ignored and
        /// no value is trimmed. Fewer than three fields or a non-numeric record id throws.
        /// </summary>
        public static Diag FromCsv(string csvLine)
        {
            string[] values = csvLine.Split(',');

            Diag diag = new Diag();

            diag.Recordid = Convert.ToInt64(values[0]);
            diag.Type = values[1];
            diag.Code = values[2];

            return diag;
        }
    }

    public class Proc
    {
        public long Recordid { get; set; }

        public string Type { get; set; }

        public string Code { get; set; }

        /// <summary>
        /// Same three-field layout and failure rules as Diag.FromCsv.
        /// </summary>
        public static Proc FromCsv(string csvLine)
        {
            string[] values = csvLine.Split(',');

            Proc proc = new Proc();

            proc.Recordid = Convert.ToInt64(values[0]);
            proc.Type = values[1];
            proc.Code = values[2];

            return proc;
        }
    }

    public class Forl
    {
        public string Episodetype { get; set; }

        public string Episodeid { get; set; }

        public int Recordid { get; set; }

        /// <summary>
        /// Field order differs from Diag and Proc: episode type, episode id, then record id, the
        /// same layout ForlReader reads. The record id is converted to int, so a value beyond Int32
        /// range throws OverflowException, although Stam keeps record ids as long.
        /// </summary>
        public static Forl FromCsv(string csvLine)
        {
            string[] values = csvLine.Split(',');

            Forl forl = new Forl();

            forl.Episodetype = values[0];
            forl.Episodeid = values[1];
            forl.Recordid = Convert.ToInt32(values[2]);
            return forl;
        }
    }
    internal class ContainCode
    {
        public long id { get; set; }
        public string Code { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Class contains the standaredrate attribute and value
    /// </summary>
    public class DiagramMap
    {
        public string YesPathId { get; set; }
        public string RowNumberFrom { get; set; }
        public string StandardRate { get; set; }
        public string Rtc { get; set; }
        public string Drg { get; set; }
    }
    /// <summary>
    /// Class contains DiagramMap and visit attributes
    /// </summary>
    public class DiagramMapRate
    {
        public DiagramMap diargmMap { get; set; }
        public Stam visit { get; set; }
    }
    /// <summary>
    /// Class contains Id, Decision, yNode, nNode and Leafnode attributes
    /// </summary>
    public class DecisionNode
    {
        public string Id { get; set; }
        public Dictionary<string, Decision> Dec { get; set; }
        public string ynode { get; set; }
        public string nnode { get; set; }
        public DiagramMap Leafnode { get; set; }
        public DiagramMap LeafnodeNo { get; set; }
    }

    public class Decision
    {
        public string code { get; set; }
        /// <summary>
        /// A HashSet makes membership checks constant-time and collapses duplicate values.
        /// </summary>
        public HashSet<string> value { get; set; }
    }
    /// <summary>
    /// Class contains Dictionary of Decision, Attribs, and Xmlnode attributes
    /// </summary>
    public class DrgLogicXML
    {
        public Dictionary<string, List<string>> Decision { get; set; }
        public string[] Attribs { get; set; }
        public System.Xml.XmlNode node { get; set; }
    }

    /// <summary>
    /// Class contaisn AdiagCode, TdiagCode, Rdiagcode attributes
    /// </summary>
    public class ReplaceDiag
    {
        public string adiag { get; set; }
        public string tdiag { get; set; }
        public string rdiag { get; set; }
    }
}
