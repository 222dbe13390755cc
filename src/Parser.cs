/*
 * Builds the in-memory grouping tree from XML and applies record-level rewrites before grouping.
 * extractDiagram reads the leaf "l" elements into DiagramMap objects keyed by Id.
 * extractDecisionTree reads the "n" elements, turns each node's first child into a condition
 * through extractDecision, and links yes and no targets to leaves when those Ids are in the leaf
 * dictionary, so the leaf dictionary must be built first. extractDecision maps each condition
 * element to a single-entry dictionary keyed by a condition name, with values taken literally or
 * looked up in the Codes category tables. processVarVal, ProcCountingCodes and procReplaceDiag
 * each take a Stam record and write derived code sets or a replaced main diagnosis back onto it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using log4net;
using DORDENEX.Casemix360.DRGCommon;

namespace DORDENEX.Casemix360.DRGGrouper
{
	public class Parser
	{
		/// <summary>
		/// Logger keyed to Parser; only procReplaceDiag writes to it, to report a failed
		/// replacement.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Builds one DiagramMap per "l" element under any "diagram" element, keyed by its Id
		/// attribute, with the element text as the group. Only YesPathId is optional and becomes an
		/// empty string when absent; a missing RowNumberFrom, StandardRate, Rtc or Id throws
		/// NullReferenceException, and a repeated Id makes Add throw ArgumentException.
		/// </summary>
		public static Dictionary<string, DiagramMap> extractDiagram(XmlDocument doc)
		{
			XmlNodeList diagrams = doc.SelectNodes("//diagram/l");
			Dictionary<string, DiagramMap> diagramMapDict = new Dictionary<string, DiagramMap>();
			foreach (XmlNode node in diagrams)
			{
				DiagramMap tmpDiagramObj = new DiagramMap();
				if (node.Attributes["YesPathId"] != null)
				{
					tmpDiagramObj.YesPathId = node.Attributes["YesPathId"].InnerText;
				}
				else
				{
					tmpDiagramObj.YesPathId = "";
				}
				tmpDiagramObj.RowNumberFrom = node.Attributes["RowNumberFrom"].InnerText;
				tmpDiagramObj.StandardRate = node.Attributes["StandardRate"].InnerText;
				tmpDiagramObj.Rtc = node.Attributes["Rtc"].InnerText;
				tmpDiagramObj.Drg = node.InnerText;
				diagramMapDict.Add(node.Attributes["Id"].InnerText, tmpDiagramObj);
			}
			return diagramMapDict;
		}
		/// <summary>
		/// ynode and nnode always keep the raw target Ids, while Leafnode and LeafnodeNo are set
		/// only when that Id names a leaf in diagram and are null otherwise, in which case the
		/// branch points to another decision node. A repeated node Id makes Add throw.
		/// </summary>
		public static Dictionary<string, DecisionNode> extractDecisionTree(XmlDocument doc, Dictionary<string, DiagramMap> diagram, Codes categories)
		{
			XmlNodeList n_list = doc.SelectNodes("//diagram/n");

			Dictionary<string, DecisionNode> treeList = new Dictionary<string, DecisionNode>();
			foreach (XmlNode node in n_list)
			{

				var decnode = new DecisionNode();
				decnode.Id = node.Attributes["Id"].InnerText;
				decnode.Dec = extractDecision(node.ChildNodes[0], categories);
				decnode.ynode = node.Attributes["y"].InnerText;
				decnode.nnode = node.Attributes["n"].InnerText;
				if (diagram.ContainsKey(node.Attributes["y"].InnerText))
				{
					decnode.Leafnode = diagram[node.Attributes["y"].InnerText];
				}
				else
				{
					decnode.Leafnode = null;
				}
				if (diagram.ContainsKey(node.Attributes["n"].InnerText))
				{
					decnode.LeafnodeNo = diagram[node.Attributes["n"].InnerText];
				}
				else
				{
					decnode.LeafnodeNo = null;
				}
				treeList.Add(node.Attributes["Id"].InnerText, decnode);
			}
			// Rebuilds the dictionary from its entries in reversed enumeration order, which
			// changes only the order seen by callers that iterate it; lookups by Id are
			// unaffected.
			treeList = treeList.Reverse().ToDictionary(x => x.Key, x => x.Value);
			return treeList;
		}
		/// <summary>
		/// Returns a one-entry dictionary whose key names the condition kind and whose Decision
		/// holds attribute g as code plus the set of values to test against. Every case reads
		/// attribute g and throws if it is missing; an element name matching no case yields null.
		/// </summary>
		public static Dictionary<string, Decision> extractDecision(XmlNode node, Codes categories)
		{
			string grpObj = "";
			HashSet<string> valObj = new HashSet<string>();
			Dictionary<string, Decision> decDictObj = new Dictionary<string, Decision>();
			Decision decObj = new Decision();

			// The name is lower-cased first, so "AGE" and "age" both reach the age case.
			var attributeKey = node.Name.ToLower();

			switch(attributeKey)
			{
				case "age":
				grpObj = node.Attributes["g"].Value;
				string con = node.Attributes["c"].Value;
				var valueList = new HashSet<string>();
				// A c attribute of "lt" marks a less-than limit by prefixing a minus: g="65" with
				// c="lt" gives the value set {"-65"}, and any other c gives {"65"}; code keeps
				// "65" either way.
				if (con == "lt")
				{
					valueList.Add("-" + grpObj);
				}
				else
				{
					valueList.Add(grpObj);
				}
				decObj.code =grpObj;
				decObj.value = valueList;
				decDictObj.Add("AGELIM", decObj);
				return decDictObj;

				case "sex":
				grpObj = node.Attributes["g"].Value;
				HashSet<string> SexValueList = new HashSet<string>();
				// Sex letters become numeric strings: "M" gives "1", "F" gives "2", "-" gives "3"
				// and anything else "0".
				if (grpObj == "M")
				{
					SexValueList.Add("1");
				}
				else if (grpObj == "F")
				{
					SexValueList.Add("2");
				}
				else if (grpObj == "-")
				{
					SexValueList.Add("3");
				}
				else
				{
					SexValueList.Add("0");
				}
				decObj.code =grpObj;
				decObj.value = SexValueList;
				decDictObj.Add("SEX", decObj);
				return decDictObj;

				case "or":
				grpObj = node.Attributes["g"].Value;
				HashSet<string> ORValueList = new HashSet<string>();
				// Both branches use the set stored under key "1" in categories.OR and add the code
				// ("0" for g="N", "1" otherwise) to that same set object, since it is referenced,
				// not copied.
				if (grpObj == "N")
				{
					grpObj = "0";
					ORValueList = categories.OR["1"];
					ORValueList.Add(grpObj);
					decObj.code = grpObj;
					decObj.value = ORValueList;
				}
				else
				{
					grpObj = "1";
					ORValueList = categories.OR["1"];
					ORValueList.Add(grpObj);
					decObj.code = grpObj;
					decObj.value = ORValueList;
				}
				decDictObj.Add("OR", decObj);
				return decDictObj;

				// adm, dl, dd, mdcat, indm, icd, cr and pt all store g as both code and sole
				// value, differing only in the key they are filed under.
				case "adm":
				grpObj = node.Attributes["g"].Value;
				valObj = new HashSet<string>();
				valObj.Add(grpObj);
				decObj.code = grpObj;
				decObj.value = valObj;
				decDictObj.Add("INDLAEG", decObj);
				return decDictObj;

				case "dl":
				grpObj = node.Attributes["g"].Value;
				valObj = new HashSet<string>();
				valObj.Add(grpObj);
				decObj.code = grpObj;
				decObj.value = valObj;
				decDictObj.Add("DOEDLIM", decObj);
				return decDictObj;

				case "dd":
				grpObj = node.Attributes["g"].Value;
				valObj = new HashSet<string>();
				valObj.Add(grpObj);
				decObj.code = grpObj;
				decObj.value = valObj;
				decDictObj.Add("DISCDISP", decObj);
				return decDictObj;

				// A leading "-" on g is stripped only for the PROCPROP lookup while code keeps it,
				// so g="-X1" looks up "X1" and stores code "-X1". An absent key leaves an empty
				// value set, and an empty g makes Substring(0, 1) throw.
				case "proc":
				grpObj = node.Attributes["g"].Value;
				var categoryTable = categories.PROCPROP;
				var categoryValues = new HashSet<string>();
				if (categoryTable.ContainsKey(grpObj.Substring((grpObj.Substring(0, 1) == "-") ? 1 : 0)))
				{
					categoryValues = categoryTable[(grpObj.Substring(0, 1) == "-") ? grpObj.Substring(1) : grpObj];
				}
				decObj.code =grpObj;
				decObj.value = categoryValues;
				decDictObj.Add("PROCPROP", decObj);
				return decDictObj;

				// Same lookup pattern as proc, against TILL; the dp, cp, pd and dcat cases repeat
				// it against DGPROP, DGAlt, PDGPROP and DGCat, and the value is the category's own
				// set object.
				case "sp":
				grpObj = node.Attributes["g"].Value;
				categoryTable = categories.TILL;
				categoryValues = new HashSet<string>();
				if (categoryTable.ContainsKey(grpObj.Substring((grpObj.Substring(0, 1) == "-") ? 1 : 0)))
				{
					categoryValues = categoryTable[(grpObj.Substring(0, 1) == "-") ? grpObj.Substring(1) : grpObj];
				}
				decObj.code =grpObj;
				decObj.value = categoryValues;
				decDictObj.Add("TILL", decObj);
				return decDictObj;

				case "dp":
				grpObj = node.Attributes["g"].Value;
				categoryTable = categories.DGPROP;
				categoryValues = new HashSet<string>();
				if (categoryTable.ContainsKey(grpObj.Substring((grpObj.Substring(0, 1) == "-") ? 1 : 0)))
				{
					categoryValues = categoryTable[(grpObj.Substring(0, 1) == "-") ? grpObj.Substring(1) : grpObj];
				}
				decObj.code =grpObj;
				decObj.value = categoryValues;
				decDictObj.Add("DGPROP", decObj);
				return decDictObj;

				case "cp":
				grpObj = node.Attributes["g"].Value;
				categoryTable = categories.DGAlt;
				categoryValues = new HashSet<string>();
				if (categoryTable.ContainsKey(grpObj.Substring((grpObj.Substring(0, 1) == "-") ? 1 : 0)))
				{
					categoryValues = categoryTable[(grpObj.Substring(0, 1) == "-") ? grpObj.Substring(1) : grpObj];
				}
				decObj.code =grpObj;
				decObj.value = categoryValues;
				decDictObj.Add("DGALT", decObj);
				return decDictObj;

				case "pd":
				grpObj = node.Attributes["g"].Value;
				categoryTable = categories.PDGPROP;
				categoryValues = new HashSet<string>();
				if (categoryTable.ContainsKey(grpObj.Substring((grpObj.Substring(0, 1) == "-") ? 1 : 0)))
				{
					categoryValues = categoryTable[(grpObj.Substring(0, 1) == "-") ? grpObj.Substring(1) : grpObj];
				}
				decObj.code =grpObj;
				decObj.value = categoryValues;
				decDictObj.Add("PDGPROP", decObj);
				return decDictObj;

				case "dcat":
				grpObj = node.Attributes["g"].Value;
				categoryTable = categories.DGCat;
				categoryValues = new HashSet<string>();
				if (categoryTable.ContainsKey(grpObj.Substring((grpObj.Substring(0, 1) == "-") ? 1 : 0)))
				{
					categoryValues = categoryTable[(grpObj.Substring(0, 1) == "-") ? grpObj.Substring(1) : grpObj];
				}
				decObj.code =grpObj;
				decObj.value = categoryValues;
				decDictObj.Add("DGCAT", decObj);
				return decDictObj;

				case "mdcat":
				grpObj = node.Attributes["g"].Value;
				valObj = new HashSet<string>();
				valObj.Add(grpObj);
				decObj.code =grpObj;
				decObj.value = valObj;
				decDictObj.Add("MDC", decObj);
				return decDictObj;

				case "indm":
				grpObj = node.Attributes["g"].Value;
				valObj = new HashSet<string>();
				valObj.Add(grpObj);
				decObj.code =grpObj;
				decObj.value = valObj;
				decDictObj.Add("INDM", decObj);
				return decDictObj;

				case "icd":
				grpObj = node.Attributes["g"].Value;
				valObj = new HashSet<string>();
				valObj.Add(grpObj);
				decObj.code =grpObj;
				decObj.value = valObj;
				decDictObj.Add("ICD", decObj);
				return decDictObj;

				case "cr":
				grpObj = node.Attributes["g"].Value;
				valObj = new HashSet<string>();
				valObj.Add(grpObj);
				decObj.code =grpObj;
				decObj.value = valObj;
				decDictObj.Add("KT", decObj);
				return decDictObj;

				case "pt":
				grpObj = node.Attributes["g"].Value;
				valObj = new HashSet<string>();
				valObj.Add(grpObj);
				decObj.code =grpObj;
				decObj.value = valObj;
				decDictObj.Add("PT", decObj);
				return decDictObj;
			}
			// Reached only when the element name matched no case.
			return null;
		}
		/// <summary>
		/// Rewrites a copy of procproValues by each rule in varval, where a rule is [allowed count,
		/// code to find, replacement code]. Every occurrence of the find code is removed. If
		/// exactly the allowed number was found, the replacement is appended; if more were found,
		/// the replacement is appended followed by the surplus find codes; if fewer were found, the
		/// list is left unchanged. Each rule runs on the result of the one before.
		/// </summary>
		public static void processVarVal(Stam record, Dictionary<string, List<string>> varval, List<string> procproValues)
		{
			List<string> AllProc = new List<string>(procproValues);
			foreach (var varItem in varval)
			{
				var val = varItem.Value;
				// Each rule needs at least three entries and a numeric first entry, or the
				// indexing or Convert.ToInt32 throws.
				int countAllowed = Convert.ToInt32(val[0]);
				var findValue = val[1];
				var replaceValue = val[2];
				var selectedItem = AllProc.Where(x => x != findValue).ToList();
				int matchCnt = AllProc.Count() - selectedItem.Count();
				// With rule ["1","X","Y"] and list [X, X, A], two matches exceed one, giving [A,
				// Y, X]; with ["2","X","Y"] the result is [A, Y]; with ["3","X","Y"] it stays [X,
				// X, A].
				if (matchCnt == countAllowed)
				{
					selectedItem.Add(replaceValue);
					AllProc = selectedItem;
				}
				else if (matchCnt > countAllowed)
				{
					int diffCnt = matchCnt - countAllowed;
					var tempList = new List<string>();
					for (int i = 0; i < diffCnt; i++)
					{
						tempList.Add(findValue);
					}
					selectedItem.Add(replaceValue);
					selectedItem.AddRange(tempList);
					AllProc = selectedItem;
				}
			}
			// The result is stored as a set, so duplicate codes and their order are dropped.
			record.ExtraVarVals = new HashSet<string>(AllProc);
		}
		/// <summary>
		/// Evaluates each counting code against the record and collects the passing keys into one
		/// set. A code whose Operator is null is skipped.
		/// </summary>
		public static void ProcCountingCodes(Stam stamObj, Dictionary<string, CountingCode> ccList, ILookup<string, string> dgPropReversed)
		{

			ISet<string> countingCodePass = new HashSet<string>();
			foreach (KeyValuePair<string, CountingCode> countingCodePair in ccList)
			{
				bool skipCriteria = false;
				string countingKey = countingCodePair.Key;
				CountingCode countingCode = countingCodePair.Value;
				if (countingCode.Operator != null)
				{
					string operatorKey = string.Empty;
					int operatorValue = 0;
					int operatorValue2 = 0;

					operatorKey = countingCode.Operator.Key;
					// count_range values have the form "low-high", so "2-4" gives 2 and 4; other
					// operators hold one integer. Convert.ToInt16 throws on non-numeric text or
					// values outside the Int16 range.
					if (operatorKey == "count_range")
					{
						operatorValue = Convert.ToInt16(countingCode.Operator.Value.Split('-')[0]);
						operatorValue2 = Convert.ToInt16(countingCode.Operator.Value.Split('-')[1]);
					}
					else
					{
						operatorValue = Convert.ToInt16(countingCode.Operator.Value);
					}
					int ccMatchCount = 0;
					switch (operatorKey)
					{
						// Counts range elements, not diagnoses: each range element adds one if any
						// ADiag or BDiag code matches it. The code passes when that count is above
						// zero and at least the operator value, so two of three ranges matched
						// passes for 2 but not for 3.
						case "count_at_least_range":
						ccMatchCount = 0;
						List<string> lstDiags = new List<string>();
						lstDiags.Add(stamObj.ADiag);
						lstDiags.AddRange(stamObj.BDiag);

						foreach (IRangeElement rangeElement in countingCode.RangeElements)
						{

							foreach (string s in lstDiags)
							{
								if (rangeElement.Matches(s))
								{
									ccMatchCount = ccMatchCount + 1;
									break;
								}

							}
						}

						if (ccMatchCount > 0)
						{
							if (ccMatchCount >= operatorValue)
							{
								countingCodePass.Add(countingKey);
							}
						}
						break;

						// Counts every pairing of a record procedure with an equal counter
						// element, and the count keeps accumulating across elements. Procedures
						// come from PProc until an element marked count_as_tproc switches to
						// TProc, which then also applies to later elements. The test is equality,
						// so the code passes at the moment the running count reaches operatorValue
						// exactly.
						case "count_at_least":
						ccMatchCount = 0;
						string[] procArray = stamObj.PProc.ToArray();
						foreach (Counter counterElementItem in countingCode.Elements)
						{
							string countAsKey = counterElementItem.CountOperator.Key;
							List<string> counterElements = counterElementItem.CounterElements;
							if (countAsKey == "count_as_tproc")
							{
								procArray = stamObj.TProc.ToArray();
							}
							for (int i = 0; i < procArray.Length; i++)
							{
								for (int j = 0; j < counterElements.Count; j++)
								{
									if (counterElements[j] == procArray[i])
									{
										ccMatchCount = ccMatchCount + 1;
									}
									if (ccMatchCount == operatorValue)
									{
										// Add returns false when the key is already in the set,
										// and then the loops keep running.
										if (countingCodePass.Add(countingKey))
										{
											skipCriteria = true;
											break;
										}
									}
								}
								if (skipCriteria)
								{
									break;
								}
							}
							if (skipCriteria)
							{
								break;
							}
						}
						break;
					// Each counter element adds at most one, when any value in its chosen source
					// array is in its list, so the count is how many elements matched. The source
					// is PProc at first, or TProc, TDiag, ADiag alone, or ADiag plus BDiag;
					// count_as_reference and unknown keys keep the previous element's array. The
					// code passes when the count equals operatorValue after some element.
					case "count_at_least_different":
						ccMatchCount = 0;
						procArray = stamObj.PProc.ToArray();
						foreach (Counter counterElementItem in countingCode.Elements)
						{
							string countAsKey = counterElementItem.CountOperator.Key;
							List<string> counterElements = counterElementItem.CounterElements;
							if (countAsKey == "count_as_reference")
							{
							}
							else if (countAsKey == "count_as_tproc")
							{
								procArray = stamObj.TProc.ToArray();
							}
							else if (countAsKey == "count_as_tdiag")
							{
								procArray = stamObj.TDiag.ToArray();
							}
							else if (countAsKey == "count_as_adiag")
							{
								procArray = new string[] { stamObj.ADiag };
							}
							else if (countAsKey == "count_as_diag")
							{
								var arrDiag = new List<string>();
								arrDiag.Add(stamObj.ADiag);
								arrDiag.AddRange(stamObj.BDiag);
								procArray = arrDiag.ToArray();
							}

							for (int i = 0; i < procArray.Length; i++)
							{
								// Under this key a value counts only if "KKCC30" is present
								// anywhere in the array and the value is in the element's list.
								if (countAsKey == "count_as_gas3baek_special")
								{
									if (procArray.Contains("KKCC30") && counterElements.Contains(procArray[i]))
									{
										ccMatchCount = ccMatchCount + 1;
										break;
									}
								}
								else
								{
									if (counterElements.Contains(procArray[i]))
									{
										ccMatchCount = ccMatchCount + 1;
										break;
									}
								}
							}
							if (ccMatchCount == operatorValue)
							{
								if (countingCodePass.Add(countingKey))
								{
									skipCriteria = true;
									break;
								}
							}
							if (skipCriteria)
							{
								break;
							}
						}
						break;
					// Counts every occurrence of each element's codes among all diagnoses and
					// procedures combined, accumulating across elements. The code passes when,
					// after any element, the total lies between low and high inclusive; with range
					// 2-4, a total of 3 passes.
					case "count_range":
						ccMatchCount = 0;
						string[] arrDgpProcDiag = stamObj.AllDiag.Concat(stamObj.AllProc).ToArray();
						foreach (Counter counterElementItem in countingCode.Elements)
						{
							string countAsKey = counterElementItem.CountOperator.Key;
							List<string> counterElements = counterElementItem.CounterElements;
							for (int j = 0; j < counterElements.Count; j++)
							{
								for (int i = 0; i < arrDgpProcDiag.Length; i++)
								{
									if (arrDgpProcDiag[i] == counterElements[j])
									{
										ccMatchCount = ccMatchCount + 1;
									}
								}
							}
							if ((ccMatchCount >= operatorValue) && (ccMatchCount <= operatorValue2))
							{
								if (countingCodePass.Add(countingKey))
								{
									skipCriteria = true;
									break;
								}
							}
							if (skipCriteria)
							{
								break;
							}
						}
						break;
					}
					// The record receives the shared pass set itself after each code, so it always
					// holds every key that has passed so far.
					stamObj.CountingCodeVarVals = countingCodePass;
				}
			}
		}

		/// <summary>
		/// For each parent string found inside ADiag, and only if some rule's adiag equals ADiag
		/// exactly, walks the TDiag codes in sorted order. ADiag is then set to the rdiag of the
		/// first rule in list order with that adiag whose tdiag equals the first matching code.
		/// Later parents are tested against the replaced ADiag. Any exception is logged with the
		/// Base64-encoded record id and swallowed, so ADiag keeps whatever value it had at that
		/// point.
		/// </summary>
		public static void procReplaceDiag(Stam record, List<ReplaceDiag> rplDiags, List<string> parent)
		{
			try
			{
				foreach (string pr in parent)
				{
					if (record.ADiag.Contains(pr))
					{
						int indexfind = rplDiags.FindIndex(rpl => rpl.adiag == record.ADiag);
						if (indexfind >= 0)
						{
							// OrderBy uses the default string comparer, so for TDiag codes B2 and
							// A1 the rule for A1 is tried first, regardless of their order in the
							// record.
							var orderedTillList = record.TDiag.OrderBy(x => x).ToList();
							for (int i = 0; i < orderedTillList.Count; i++)
							{
								ReplaceDiag rplDiagElem = rplDiags.FirstOrDefault(rpl => rpl.adiag == record.ADiag && rpl.tdiag == orderedTillList[i]);
								if (rplDiagElem != null)
								{
									record.ADiag = rplDiagElem.rdiag;
									break;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				log.Error("Error in procReplaceDiag: " + CommonUtility.Base64Encode(record.Recordid.ToString()) + "-" + record.ADiag + "-" + string.Join(",", record.TDiag) + ":", ex);
			}
		}
	}
}
