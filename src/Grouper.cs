/*
 * Assigns a diagnosis-related group to each visit by first enriching the visit and then walking a
 * decision tree of nodes keyed by id from one fixed start node. The enrichment merges
 * linked-episode data, resolves the major diagnostic category and expands counting and variable
 * codes. The two SetStamData overloads are the entry points: one writes comma-separated result
 * lines through caller-supplied actions, and the other returns the raw pairs of visit and result.
 * For a linked (FORL) visit, the main visit and each sibling are grouped separately, and the
 * result with the highest standard rate is marked. decisiontree evaluates one node's condition
 * against the visit, and StepThroughRules follows the yes and no branches until it reaches a leaf.
 * Two static locks serialize appends to the trace file and the error log across threads, and
 * settings read from Utility pick the output format.
 */
using DORDENEX.Casemix360.DRGCommon;

using log4net.Repository.Hierarchy;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;



namespace DORDENEX.Casemix360.DRGGrouper
{
    #region Grouper Class

    /// <summary>
    /// Grouper class
    /// Processes the visits,diagnosis and procedure to find out the DRG results
    /// </summary>
    /// 
    class Grouper
    {
        // Write lock for the error log file
        private static ReaderWriterLockSlim _errorLogWriteLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Kept apart from the error-log lock so that trace appends and error-log appends never
        /// wait on each other. Only write locks are ever taken on either lock, so both act as plain
        /// exclusive locks.
        /// </summary>
        private static ReaderWriterLockSlim _traceWriteLock = new ReaderWriterLockSlim();


        //logger 
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// SetStamData
        /// Finds the DRG for the visit count
        /// </summary>
        /// <param name="stm"> Stam (Visits) object that contains the visit to be grouped </param>
        /// <param name="code"> variable containing all the drg lookups </param>
        /// <param name="logic"> Decision tree that defines the logic behind allocating the DRG </param>
        /// <param name="outputAction"> Output action to output the results </param>
        /// <returns> visit with DRG result and proc counting codes </returns>
        public static void SetStamData(Stam stm, Codes codes, Dictionary<string, DecisionNode> logic, Action<string> outputAction, Action<string> outputCalcDiag, Action<string> outputCalcProc)
        {
            // The episode merge must run before SetMDC and grouping, because both read the merged
            // diagnosis and procedure lists that setForlData builds on the main visit and on every
            // sibling.
            if (stm.IsForl)
            {
                // Set FORL data and properties
                setForlData(stm);

                // In the two calculation modes the code lists are written after setForlData has
                // merged them. Each diagnosis and procedure line therefore shows the combined
                // codes the visit is actually grouped with, not its own original codes. The
                // outputCalcDiag and outputCalcProc actions are used only in these modes.
                if(Utility.groupingType == "forlcalc" || Utility.groupingType == "forlcalcrec")
                {
                    // Output diagnosis used for calculation of FORL
                    WriteOutCalcDiagGRP(stm, outputCalcDiag);

                    // Output procedure used for calculation of FORL
                    WriteOutCalcProcGRP(stm, outputCalcProc);
                }
                

                // Find diagnosis with an MDC to initiate the grouping process
                SetMDC(stm, codes, logic);

                // Iterate through siblings to find the diagnosis with an MDC
                for (int i = 0; i < stm.Siblings.Count; i++)
                {
                    // Each sibling's lists were also extended by setForlData, so the lines written
                    // here include codes taken from the other visits of the episode.
                    if (Utility.groupingType == "forlcalc" || Utility.groupingType == "forlcalcrec")
                    {
                        // Output diagnosis used for calculation of FORL
                        WriteOutCalcDiagGRP(stm.Siblings[i], outputCalcDiag);

                        // Output procedure used for calculation of FORL
                        WriteOutCalcProcGRP(stm.Siblings[i], outputCalcProc);
                    }

                    // SetMDC mutates the sibling and returns that same instance, so this
                    // assignment writes the sibling back into its own slot of the shared Siblings
                    // list.
                    stm.Siblings[i] = SetMDC(stm.Siblings[i], codes, logic);
                }                
            }
            else
            {
                // Find diagnosis with an MDC
                SetMDC(stm, codes, logic);
            }

            // Perform Grouping for STAM and FORL
            PerformGrouping(logic, stm, codes, outputAction);
        }

        /// <summary>
        /// 
        /// Finds the DRG for the visit count
        /// </summary>
        /// <param name="stm"> Stam (Visits) object that contains the visit to be grouped </param>
        /// <param name="code"> variable containing all the drg lookups </param>
        /// <param name="logic"> Decision tree that defines the logic behind allocating the DRG </param>
        /// <returns> visit with DRG result and proc counting codes </returns>
        public static List<DiagramMapRate> SetStamData(Stam stm, Codes codes, Dictionary<string, DecisionNode> logic)
        {
            // Same preparation as the writing overload, but nothing is written out; all changes
            // land on the caller's object.

            // The calculation-mode code output is left out here. The merge, the MDC lookup and the
            // code expansion run in the same order as in the writing overload.
            if (stm.IsForl)
            {
                // Set FORL data and properties
                setForlData(stm);

                // Find diagnosis with an MDC to initiate the grouping process
                SetMDC(stm, codes, logic);

                // Iterate through siblings to find the diagnosis with an MDC
                for (int i = 0; i < stm.Siblings.Count; i++)
                {
                    // The sibling is updated in place, and the same instance is stored back into
                    // its own index.
                    stm.Siblings[i] = SetMDC(stm.Siblings[i], codes, logic);
                }
            }
            else
            {
                // Find diagnosis with an MDC
                SetMDC(stm, codes, logic);
            }

            // Perform Grouping for STAM and FORL
            return PerformGroupingInteractive(logic, stm, codes);
        }

        /// <summary>
        /// SetMDC
        /// Finds the diagnosis that holds the MDC code
        /// </summary>
        /// <param name="stm"> Stam (Visits) object that contains the visit to be grouped </param>
        /// <param name="code"> holds all the drg lookups </param>
        /// <param name="logic"> Decision tree that defines the logic behind allocating the DRG </param>
        /// <returns> visit with DRG result and proc counting codes </returns>
        private static Stam SetMDC(Stam stm, Codes codes, Dictionary<string, DecisionNode> logic)
        {
            // Any exception during the MDC lookup or code expansion is logged, and the partly
            // updated visit is returned anyway. Grouping then runs on whatever state was reached;
            // for example, the MDC stays -1 if the failure came before it was assigned.
            try
            {
                // Varval maps each variable name to the codes that fall under it. It is used only
                // in step 4.
                Dictionary<string, List<string>> varvals = codes.Varval;

                // 1) Get MDC
                // Get ADiag MDC
                stm.MDC = -1;
                int mdc = -1;
                // With an empty principal diagnosis the MDC stays -1. The MDC decision and the
                // output formatting both treat -1 as "no MDC": the decision fails and the output
                // field is left empty.
                if (stm.ADiag != string.Empty)
                {
                    // Runs before stm.ADiag is read, so any replacement it makes to the principal
                    // diagnosis is the code the category lookup below sees.
                    Parser.procReplaceDiag(stm, codes.ReplaceDiags, codes.ReplaceDiagsParent);

                    var adiag = stm.ADiag;
                    // DGCat maps a category key to its set of diagnosis codes. The first category
                    // in enumeration order whose set holds the diagnosis wins. With no match,
                    // FirstOrDefault returns a default pair whose Key is null, which the next
                    // check catches.
                    var codekey = codes.DGCat.FirstOrDefault(x => x.Value.Contains(adiag));
                    string categoryKey = codekey.Key;
                    if (categoryKey != null)
                    {
                        // The first two characters of the category key are read as the MDC; for
                        // example, a key starting "12M" gives 12. If they are not digits, TryParse
                        // sets mdc to 0 rather than -1. A key shorter than two characters makes
                        // Substring throw, which goes to the catch.
                        int.TryParse(categoryKey.Substring(0, 2), out mdc);
                        // Category 98 holds diagnoses whose MDC depends on the patient, as the
                        // DGCAT branch below also assumes. Gender "1" resolves it to 12 and gender
                        // "2" to 13; any other gender value leaves 98.
                        if (mdc == 98)
                        {
                            // Gender specific
                            if (stm.Gender == "1")
                            {
                                mdc = 12;
                            }

                            if (stm.Gender == "2")
                            {
                                mdc = 13;
                            }
                        }

                        stm.MDC = mdc; //MDC is assigned to the stam object
                    }
                }

                //2) Get all counting codes
                Parser.ProcCountingCodes(stm, codes.CCList, codes.DGPropReversed);

                //3) Get all other variable codes
                List<string> varcodes = new List<string>();

                // Each principal procedure's variable codes are taken from ProcPropReversed by
                // direct indexing, so every principal procedure needs an entry there. An exception
                // here jumps to the catch and skips step 4.
                for (int i = 0; i < stm.PProc.Count; i++)
                {
                    string pproc = stm.PProc[i];
                    varcodes.AddRange(codes.ProcPropReversed[pproc]);
                }

                //CCvariable extranding goes here
                foreach (string proc in stm.CountingCodeVarVals)
                {
                    // CountingCodeVarVals is filled by ProcCountingCodes in step 2, so that step
                    // must run before this loop. Its codes are expanded through the same lookup as
                    // the principal procedures.
                    varcodes.AddRange(codes.ProcPropReversed[proc]);
                }

                //4) Create Var of Types
                //varvals contains Variable and codes that falls under that Variable. Same method is used to check ADIAG (Diagnosis code) can be used for this validation. 
                Parser.processVarVal(stm, varvals, varcodes);

                // Returns the same instance that was passed in. Callers rely on this when they
                // store the result back into the same variable or list slot.
                return stm;
            }
            catch (Exception ex)
            {
                // The record id is Base64-encoded in the log message. The principal diagnosis and
                // the other diagnoses are listed, or replaced by placeholder text when they are
                // missing, so the failing visit can still be identified.
                log.Error("Error in SetMDC: " + CommonUtility.Base64Encode(stm.Recordid.ToString()) + "-" + (((stm.ADiag != null) && stm.ADiag != "") ? stm.ADiag : " No ADig") + "-" + (((stm.TDiag != null) && (stm.TDiag.Count > 0)) ? string.Join(",",stm.TDiag.ToArray()) : " No TDiag") + ":",ex);
                return stm;
            }

        }

        /// <summary>
        /// 
        /// Set FORL data as B diag and BPROC 
        /// </summary>
        /// <param name="stm"> Stam (Visits) object that contains the visit to be grouped </param>
        /// <returns> visit with DRG result and proc counting codes </returns>
        private static Stam setForlData(Stam stm)
        {

            //setting data for the main object
            List<string> concatDiag = new List<string>();

            //condatinating secondary diagnosis of all stam objects
            var adiagforl = stm.Siblings.Select(p => p.ADiag).ToList();
            // The main visit's new secondary diagnoses are its own BDiag followed by every
            // sibling's principal and secondary diagnoses, in sibling order. For example, main
            // BDiag [X] with siblings (A1, [B1]) and (A2, []) gives [X, A1, B1, A2].
            var bdiagforl = stm.Siblings.Select(p => p.BDiag).ToList();
            concatDiag.AddRange(adiagforl);
            foreach (List<string> item in bdiagforl)
            {
                concatDiag.AddRange(item);
            }
            //B diag of stam must include the extra Ddiag
            // Concat is lazy and is turned into a list only at the end of this method, after the
            // sibling loop. The siblings inside the loop therefore still read the main visit's
            // original BDiag, not the merged one. A null BDiag leaves only the sibling codes.
            IEnumerable<string> stmB = stm.BDiag != null ? stm.BDiag.Concat(concatDiag) : concatDiag;

            List<string> concatProc = new List<string>();
            List<string> trtProc = new List<string>();
            // concatProc and trtProc pool the main visit's procedures and then each sibling's.
            // These same two list instances are later assigned to the main visit and to every
            // sibling, so all visits of the episode share them.
            concatProc.AddRange(stm.PProc);
            trtProc.AddRange(stm.TProc);
            for (int i = 0; i < stm.Siblings.Count; i++)
            {
                
                 concatProc.AddRange(stm.Siblings[i].PProc);
                trtProc.AddRange(stm.Siblings[i].TProc);
            }

            //for bachelor visits only
            for (int i = 0; i < stm.Siblings.Count; i++)
            {
                // Collects the siblings whose Recordid differs from this one. If any exist, this
                // visit receives their diagnoses plus the main visit's. Otherwise, for a lone
                // sibling or siblings that all share its Recordid, only the main visit's diagnoses
                // are added.
                var otherVisits = stm.Siblings.Where(q => q.Recordid != stm.Siblings[i].Recordid);
                if (otherVisits.Count() > 0)
                {
                    List<string> eachvisitCode = new List<string>();
                    foreach (var otherVisit in otherVisits)
                    {
                        // Diagnoses of type "T" are left out. A sibling with no other diagnoses
                        // still contributes one empty-string entry, so it remains represented in
                        // the list.
                        var values = otherVisit.Diag.Where(dia => dia.Type != "T").Select(q => q.Code);
                        eachvisitCode.AddRange(values);
                        if (values.Count() == 0)
                            eachvisitCode.Add("");

                    }
                    //adding all secondary diag of other visits to each visit.
                    stm.Siblings[i].BDiag.AddRange(eachvisitCode);
                    // Adds the main visit's principal diagnosis and its original secondary
                    // diagnoses. They are original because stm.BDiag is reassigned only after this
                    // loop.
                    stm.Siblings[i].BDiag.Add(stm.ADiag);
                    stm.Siblings[i].BDiag.AddRange(stm.BDiag);

                    //merge all diag for each visit
                    stm.Siblings[i].AllDiag.Add(stm.Siblings[i].ADiag);
                    // AllDiag is appended to, not replaced, so entries already present stay. The
                    // order is principal, then secondary, then the "T" diagnoses.
                    stm.Siblings[i].AllDiag.AddRange(stm.Siblings[i].BDiag);
                    stm.Siblings[i].AllDiag.AddRange(stm.Siblings[i].TDiag);



                    //adding all proc of other visits to each visit.
                    stm.Siblings[i].PProc = concatProc;
                    // Assigns the shared pooled lists, so every visit in the episode is grouped
                    // with the full set of principal and other procedures.
                    stm.Siblings[i].TProc = trtProc;
                    //merge all proc for each visit
                    stm.Siblings[i].AllProc = stm.Siblings[i].PProc.Concat(stm.Siblings[i].TProc).ToList();
                }
                else
                {
                    //Adding all diag of main to the bachelor visits
                    var mainDiagCodes = stm.Diag.Where(xx => xx.Type != "T").Select(y => y.Code);
                    // Concat builds a new list, so adding the main visit's non-"T" diagnosis codes
                    // does not touch the list the sibling had before.
                    stm.Siblings[i].BDiag = stm.Siblings[i].BDiag.Concat(mainDiagCodes).ToList();
                    // When the main visit has no principal diagnosis, an empty-string entry is
                    // added, matching the placeholder used for empty visits in the other branch.
                    if (stm.ADiag == "")
                        stm.Siblings[i].BDiag.Add("");
                    //merge all diag for each visit
                    stm.Siblings[i].AllDiag.Add(stm.Siblings[i].ADiag);
                    stm.Siblings[i].AllDiag.AddRange(stm.Siblings[i].BDiag);
                    stm.Siblings[i].AllDiag.AddRange(stm.Siblings[i].TDiag);

                    //Add Proc of main to all bachelor visits
                    stm.Siblings[i].PProc = concatProc;
                    stm.Siblings[i].TProc = trtProc;
                    //merge all proc for each visit
                    stm.Siblings[i].AllProc = stm.Siblings[i].PProc.Concat(stm.Siblings[i].TProc).ToList();
                }
            }
            //set data for main visit in the end

            stm.BDiag = stmB.ToList();
            //adding all diag to all diag property of main visit
            stm.AllDiag.Add(stm.ADiag);
            // The main visit's AllDiag is built only after its BDiag has been replaced by the
            // merged list, so it includes the diagnoses of all siblings.
            stm.AllDiag.AddRange(stm.BDiag);
            stm.AllDiag.AddRange(stm.TDiag);



            //adding all proc to the main visit
            stm.PProc = concatProc;
            stm.TProc = trtProc;
            //merge all proc of main stam visit
            stm.AllProc = stm.PProc.Concat(stm.TProc).ToList();

            // Returns the same instance. The callers ignore the return value and use the object
            // they passed in.
            return stm;

        }

        /// <summary>
        /// PerformGrouping
        /// Allocates the DRG of the visit based on the flow from the decision tree
        /// </summary>
        /// <param name="stm"> Stam (Visits) object that contains the visit to be grouped </param>
        /// <param name="rules"> Decision tree that defines the logic behind allocating the DRG </param>
        /// <param name="code"> variable containing all the drg lookups</param>
        /// <param name="outputAction"> Output action to output the results </param>
        public static void PerformGrouping(Dictionary<string, DecisionNode> rules, Stam record, Codes codes, Action<string> outputAction)
        {
            List<DiagramMapRate> diamapRateList = new List<DiagramMapRate>();
            // Each visit of a linked episode is run through the tree from the same start node. The
            // results are collected in diamapRateList, main visit first and then the siblings in
            // list order, and this order decides which entry wins a tie below.
            if (record.IsForl)
            {
                //FORL Type visits
                //rules[name:"1016606"] indicates the start node of the decision tree
                DiagramMap drg = StepThroughRules(rules, rules["1016606"], record, codes);
                DiagramMapRate mainRate = new DiagramMapRate();
                mainRate.diargmMap = drg;
                mainRate.visit = record;
                diamapRateList.Add(mainRate);
                for (int i = 0; i < record.Siblings.Count; i++)
                {
                    drg = StepThroughRules(rules, rules["1016606"], record.Siblings[i], codes);
                    DiagramMapRate siblingRate = new DiagramMapRate();
                    siblingRate.diargmMap = drg;
                    siblingRate.visit = record.Siblings[i];
                    diamapRateList.Add(siblingRate);
                }
                // The highest rate is found by converting StandardRate to Int64 and sorting
                // ascending. OrderBy is stable, so on a tie the last equal entry in list order
                // wins; for example, rates 500, 800, 800 pick the third entry.
                DiagramMapRate highest = diamapRateList.OrderBy(p => Convert.ToInt64(p.diargmMap.StandardRate)).LastOrDefault();
                // LastOrDefault returns null only for an empty list, and the main visit's result
                // is always added first, so in practice this branch always runs.
                if (highest != null)
                {
                    // The "forl" mode writes a single line for the highest-rated visit, with the
                    // record id fields empty and the flag 1.
                    if (Utility.groupingType == "forl")
                    {
                        // Fields in order: record ids, episode type, episode id, DRG, MDC
                        // zero-padded to two digits or empty for -1, Rtc, RowNumberFrom with
                        // ".0000" appended, the rate only when Utility.takst is set, and the flag.
                        // For example, MDC 5 is written as "05".
                        outputAction(",," + highest.visit.Episodetype + "," + highest.visit.Episodeid + "," + highest.diargmMap.Drg + "," + (highest.visit.MDC.ToString() != "-1" ? highest.visit.MDC.ToString().PadLeft(2, '0') : "") + "," + highest.diargmMap.Rtc + "," + highest.diargmMap.RowNumberFrom + ".0000," + (Utility.takst ? highest.diargmMap.StandardRate : "" ) + ",1");

                    }
                    else if (Utility.groupingType == "forlcalc")
                    {
                        // "forlcalc" writes one line per visit. Visits are matched to the winner
                        // by Recordid, so any visit sharing the winner's Recordid also gets the
                        // winner's episode data, DRG and flag 1. All other visits get their own
                        // values and flag 0.
                        foreach (DiagramMapRate data in diamapRateList)
                        {
                            if (data.visit.Recordid == highest.visit.Recordid)
                            {
                                //Output used only to produce calculated FORL
                                outputAction("," + data.visit.Recordid.ToString() + "," + highest.visit.Episodetype + "," + highest.visit.Episodeid + "," + highest.diargmMap.Drg + "," + (highest.visit.MDC.ToString() != "-1" ? highest.visit.MDC.ToString().PadLeft(2, '0') : "") + "," + highest.diargmMap.Rtc + "," + highest.diargmMap.RowNumberFrom + ".0000," + (Utility.takst ? highest.diargmMap.StandardRate : "") + ",1");
                            }
                            else
                            {
                                //Output used only to produce calculated FORL
                                outputAction("," + data.visit.Recordid.ToString() + "," + data.visit.Episodetype + "," + data.visit.Episodeid + "," + data.diargmMap.Drg + "," + (data.visit.MDC.ToString() != "-1" ? data.visit.MDC.ToString().PadLeft(2, '0') : "") + "," + data.diargmMap.Rtc+ "," + data.diargmMap.RowNumberFrom + ".0000," + (Utility.takst ? data.diargmMap.StandardRate : "") + ",0");
                            }
                        }
                    }
                    else if (Utility.groupingType == "forlcalcrec")
                    {
                        // "forlcalcrec" matches "forlcalc", but each line starts with the record
                        // id written twice instead of once after an empty field.
                        foreach (DiagramMapRate data in diamapRateList)
                        {
                            if (data.visit.Recordid == highest.visit.Recordid)
                            {
                                //Output used only to produce calculated FORL
                                outputAction(data.visit.Recordid.ToString() + "," + data.visit.Recordid.ToString() + "," + highest.visit.Episodetype + "," + highest.visit.Episodeid + "," + highest.diargmMap.Drg + "," + (highest.visit.MDC.ToString() != "-1" ? highest.visit.MDC.ToString().PadLeft(2, '0') : "") + "," + highest.diargmMap.Rtc + "," + highest.diargmMap.RowNumberFrom + ".0000," + (Utility.takst ? highest.diargmMap.StandardRate : "") + ",1");
                            }
                            else
                            {
                                //Output used only to produce calculated FORL
                                outputAction(data.visit.Recordid.ToString() + "," + data.visit.Recordid.ToString() + "," + data.visit.Episodetype + "," + data.visit.Episodeid + "," + data.diargmMap.Drg + "," + (data.visit.MDC.ToString() != "-1" ? data.visit.MDC.ToString().PadLeft(2, '0') : "") + "," + data.diargmMap.Rtc + "," + data.diargmMap.RowNumberFrom + ".0000," + (Utility.takst ? data.diargmMap.StandardRate : "") + ",0");
                            }
                        }
                    }
                    else
                    {

                        // Any other grouping type writes one line per visit with empty record id
                        // fields. The rate is always written, whatever Utility.takst says, and
                        // lines for non-winning visits carry the winner's episode type with their
                        // own episode id.
                        foreach (DiagramMapRate data in diamapRateList)
                        {
                            if (data.visit.Recordid == highest.visit.Recordid)
                            {
                                //Output used only to match other groupers with STD output
                                outputAction(",," + highest.visit.Episodetype + "," + highest.visit.Episodeid + "," + highest.diargmMap.Drg + "," + (highest.visit.MDC.ToString() != "-1" ? highest.visit.MDC.ToString().PadLeft(2, '0') : "") + "," + highest.diargmMap.Rtc + "," + highest.diargmMap.RowNumberFrom + ".0000," + highest.diargmMap.StandardRate + ",1");
                            }
                            else
                            {
                                //Output used only to match other groupers with STD output
                                outputAction(",," + highest.visit.Episodetype + "," + data.visit.Episodeid + "," + data.diargmMap.Drg + "," + (data.visit.MDC.ToString() != "-1" ? data.visit.MDC.ToString().PadLeft(2, '0') : "") + "," + data.diargmMap.Rtc + "," + data.diargmMap.RowNumberFrom + ".0000," + data.diargmMap.StandardRate + ",0");
                            }
                        }
                    }
                }
                
            }
            else
            {//STAM visit
                //rules[name:"1016606"] indicates the start node of the decision tree
                DiagramMap drg = StepThroughRules(rules, rules["1016606"], record, codes);

                // A single-visit line starts with the record id, leaves the next three fields
                // empty, and ends with an empty flag. The MDC and rate follow the same rules as
                // the linked-episode lines.
                outputAction(record.Recordid + ",,,," + drg.Drg + "," + (record.MDC.ToString() != "-1" ? record.MDC.ToString().PadLeft(2, '0') : "") + "," + drg.Rtc + "," + drg.RowNumberFrom + ".0000," + (Utility.takst ? drg.StandardRate : "" ) + ",");
            }

        }

        /// <summary>
        /// PerformGrouping
        /// Allocates the DRG of the visit based on the flow from the decision tree
        /// </summary>
        /// <param name="stm"> Stam (Visits) object that contains the visit to be grouped </param>
        /// <param name="rules"> Decision tree that defines the logic behind allocating the DRG </param>
        /// <param name="code"> variable containing all the drg lookups</param>
        public static List<DiagramMapRate> PerformGroupingInteractive(Dictionary<string, DecisionNode> rules, Stam record, Codes codes)
        {
            // Builds the same visit-and-result pairs as PerformGrouping but writes nothing and
            // picks no winner. The caller has to choose the highest-rated entry itself.
            List<DiagramMapRate> diamapRateList = new List<DiagramMapRate>();
            // Same traversal order as the writing version: the main visit first, then the
            // siblings.
            if (record.IsForl)
            {
                //FORL Type visits
                //rules[name:"1016606"] indicates the start node of the decision tree
                DiagramMap drg = StepThroughRules(rules, rules["1016606"], record, codes);
                DiagramMapRate mainRate = new DiagramMapRate();
                mainRate.diargmMap = drg;
                mainRate.visit = record;
                diamapRateList.Add(mainRate);
                for (int i = 0; i < record.Siblings.Count; i++)
                {
                    drg = StepThroughRules(rules, rules["1016606"], record.Siblings[i], codes);
                    DiagramMapRate siblingRate = new DiagramMapRate();
                    siblingRate.diargmMap = drg;
                    siblingRate.visit = record.Siblings[i];
                    diamapRateList.Add(siblingRate);
                }
                
            }
            else
            {//STAM visit
                //rules[name:"1016606"] indicates the start node of the decision tree
                DiagramMap drg = StepThroughRules(rules, rules["1016606"], record, codes);

                DiagramMapRate stayRate = new DiagramMapRate();
                stayRate.diargmMap = drg;
                stayRate.visit = record;
                diamapRateList.Add(stayRate);
              }

            // For a single visit the list holds exactly one entry. For a linked episode it holds
            // one entry for the main visit plus one per sibling.
            return diamapRateList;

        }

        /// <summary>
        /// StepThroughRules
        /// Prepares to allocate the DRG by traversing through the decision rules codes defined in the logic varible 
        /// </summary>
        /// <param name="all_rules"> Decision tree that defines the logic behind allocating the DRG </param>
        /// <param name="logic"> the current working node of the decision tree </param>
        /// <param name="record"> visit that is being Grouped </param>
        /// <param name="code"> variable containing all the drg lookups </param>
        /// <returns>the DRG and Rtc code for that visit</returns>
        public static DiagramMap StepThroughRules(Dictionary<string, DecisionNode> rules, DecisionNode logic, Stam record, Codes codes)
        {
           
            // drg is set at the leaf that ends the walk. A walk that throws returns no DRG: the
            // exception is logged and passed on to the caller.
            DiagramMap drg;
            // In trace mode the walk is repeated while a path string is built, and that path is
            // appended to the trace file even if the walk fails part way.
            if (Utility.TraceMethod)
            {
                string path = "";
                try
                {
                    path = string.Format("|RecId: {0} ", record.Recordid);

                    // The loop ends only at a leaf. Every branch must lead either to a node id
                    // present in rules or to a non-null leaf on that side; otherwise logic stays
                    // the same and the same node is evaluated again.
                    while (true)
                    {
                        string nodeId = logic.Id;
                        string yNode = logic.ynode;
                        string nNode = logic.nnode;

                        // Add Node and Decision code
                        path += "Node:" + nodeId + "," + logic.Dec.First().Key + ":" + logic.Dec.First().Value.code;
                        // Each node adds "Node:id,key:code" and then ",T:|" or ",F:|". Only the
                        // first decision key is recorded. For example, a two-step walk yields
                        // "|RecId: 7 Node:10,MDC:5,T:|Node:11,SEX:1,F:|".
                        if (decisiontree(logic.Dec, record, codes, nodeId))
                        {
                            path += ",T:|";
                            //if ynode is a leaf, then we are done
                            if (rules.ContainsKey(yNode))
                                logic = rules[yNode];
                            else if (logic.Leafnode != null)
                            {
                                // A yes-branch id that is not in rules means this node's yes-leaf
                                // is the result.
                                drg = logic.Leafnode;
                                break;
                            }
                        }
                        else
                        {
                            // The no branch mirrors the yes branch, using nnode and LeafnodeNo.
                            path += ",F:|";
                            if (rules.ContainsKey(nNode))
                                logic = rules[nNode];
                            else if (logic.LeafnodeNo != null)
                            {
                                drg = logic.LeafnodeNo;
                                break;
                            }

                        }

                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, to a file named with the current long
                    // date under the error-log lock. The path built so far is still written in
                    // finally, so the trace shows the nodes reached before the failure.
                    WriteToFile(ex.Message, "ErrorLog_" + DateTime.Now.ToLongDateString() + ".txt");
                    throw;
                }
                finally
                {
                    // Appends the path under the trace lock; the file location comes from
                    // Utility.traceFilepath.
                    writePathTraceFile(path, Utility.traceFilepath);
                }
                return drg;
            }
            // The same walk without tracing. Each node's condition picks the next node id or the
            // leaf on the matching side.
            try
            {
                while (true)
                {
                    string nodeId = logic.Id;
                    string yNode = logic.ynode;
                    string nNode = logic.nnode;
                    if (decisiontree(logic.Dec, record, codes, nodeId))
                    {
                        if (rules.ContainsKey(yNode))
                            logic = rules[yNode];
                        else if (logic.Leafnode != null)
                        {
                            drg = logic.Leafnode;
                            break;
                        }
                    }
                    else
                    {
                        if (rules.ContainsKey(nNode))
                            logic = rules[nNode];
                        else if (logic.LeafnodeNo != null)
                        {
                            drg = logic.LeafnodeNo;
                            break;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // A failed walk has no result, so the exception goes on to the caller.
                WriteToFile(ex.Message, "ErrorLog_" + DateTime.Now.ToLongDateString() + ".txt");
                throw;
            }
            return drg;
        }

        /// <summary>
        /// decisiontree
        /// Processes the values in the decsion codes to check if they are matched in the visit structure
        /// </summary>
        /// <param name="dec"> variable that contains a decision node </param>
        /// <param name="record"> visit that is being grouped </param>
        /// <param name="Drgcodes"> variable that includes all the used drg codes </param>
        /// <param name="node_id"> variable that contains the current node id in the decision tree </param>
        /// <returns></returns>
        public static bool decisiontree(Dictionary<string, Decision> dec, Stam record, Codes Drgcodes, string node_id)
        {
            //Variable Comments

            //PDGPROP - Variable that indicates primary diagnosis must have a property (Used for: Diagram mapping)
            //PROCPROP - Variable that indicates procedure must have a property (Used for: Diagram mapping)
            //DGCAT - Variable that indicates diganosis must have a category (Used for: Diagram and Medical Mapping)
            //DGPROP - Variable that indicates diagnosis must have a property (Used for: Diagram mapping)
            //MDC - Variable that indicates diganosis must have a MDC (Used for: Diagram and Medical Mapping)
            //AGELIM - Variable that indicates age of the patient must have a limit (Used for: Diagram and Medical Mapping)
            //DGALT - Variable that indicates secondary diagnosis must have an alternative to be used(Used for: Diagram and Medical Mapping)
            //DISCDISP - Variable that indicates the discharge disposition code of the visit(Used for: Diagram and Medical Mapping)
            //SEX - Variable that indicates the gender of the patient (Used for: Diagram and Medical Mapping)
            //TILL - Variable that indicates a secondary diag or procedure must be in the list to execute a branch in the tree (Used for: Diagram and Medical Mapping)
            //DOEDLIM - Variable that indicates duration of the visit must me greater than a certian limi (Used for: Diagram and Medical Mapping)
            //INDLAEG - Variable that indicates length of stay of a visit must have a limit (Used for: Diagram)
            //INDM - Variable that indicates type of admission in the visit to perform the correct branch (Used for: Diagram)
            //PT - Variable that indicates admission type of the visit to perform the correct branch (Used for: Diagram)
            //KT - Variable that indicates contact reason of the visit to find the correct branch in the tree (Used for=>Diagram)
            //ICD - Variable that indicates in Primary diagnosis must be present or not to execute a branch (Used for: Diagram and Medical Mapping)
            //OR - Variable that indicates a list of combinations of primary diagnosis and procedure to execute a branch in a tree (Used for: Diagram and Medical Mapping)

            //Check if the recived node is a number or a SAS rule
            int nodeId = Convert.ToInt32(node_id);

            // A node without decisions counts as false, so StepThroughRules takes its no branch.
            if (dec == null)
            {
                return false;
            }

            // not and code live outside the loop. The first recognized key returns its result, so
            // at most one condition is evaluated per node. Unknown keys are skipped, and a
            // dictionary with no recognized key reaches the final return false.
            bool not = false;
            string code = string.Empty;
            //switch case to validate decisions
            foreach (string key in dec.Keys)
            {
                Decision value = dec[key];

                // A leading "-" marks a negated condition for every key except ICD, which handles
                // "-" itself. For example, "-X1" becomes code "X1" with not set to true. Only
                // DGCAT, PDGPROP, PROCPROP, DGPROP, DGALT and TILL apply that flag.
                if (key != "ICD" && value.code != "" && value.code.Substring(0, 1) == "-")
                {
                    code = value.code.Substring(1);
                    not = true;
                }
                else {
                    code = value.code;
                }
                switch (key)
                {
                    case "DGCAT":
                        Dictionary<string, HashSet<string>> dgCat = Drgcodes.DGCat;
                        // The category code needs at least three characters or Substring throws,
                        // which StepThroughRules logs and passes on. For "12M" and "13M"
                        // categories, a matching 98M category is also checked: "12M" is rewritten
                        // when gender is "1", and "13M" when gender is "2". The sets are read into
                        // locals, so the shared tree node keeps its own values for the next visit.
                        HashSet<string> genderCat = value.value;
                        if (code.Substring(0, 3) == "12M" || code.Substring(0, 3) == "13M")
                        {
                            // Gender specific categories are stored under 98M
                            string genderCode = string.Empty;
                            if (record.Gender == "1")
                            {
                                genderCode = code.Replace("12M", "98M");
                            }
                            else if (record.Gender == "2")
                            {
                                genderCode = code.Replace("13M", "98M");
                            }
                            if (dgCat.ContainsKey(genderCode))
                            {
                                genderCat = dgCat[genderCode];
                            }
                        }
                        // Checks the principal diagnosis against the set held at this point. That
                        // set is the gender-resolved category if one was found, otherwise the
                        // node's own values.
                        bool inGenderCat = genderCat.Contains(record.ADiag);
                        HashSet<string> cat = value.value;
                        if (dgCat.ContainsKey(code) && dgCat[code] != null)
                        {
                            // The category's diagnosis set is used when the category exists.
                            // Otherwise the values on the node are used.
                            cat = dgCat[code];
                        }
                        bool inCat = cat.Contains(record.ADiag);
                        // The diagnosis matches if either check found it, and XOR with not inverts
                        // the result. For example, not true with a match gives false.
                        return not ^ (inGenderCat | inCat);

                    // True when the principal diagnosis is one of the node's values, inverted when
                    // the code carried a leading "-".
                    case "PDGPROP":
                        if (not)
                        {
                            return !containCodesDecision(value, record.ADiag);
                        }
                        else
                        {
                            return containCodesDecision(value, record.ADiag);
                        }

                    // The candidate codes are the principal procedures, the principal diagnosis
                    // and the secondary diagnoses. The condition passes if any of them is in the
                    // node's values.
                    case "OR":
                        List<string> ncodes = new List<string>();
                        ncodes.AddRange(record.PProc);
                        ncodes.Add(record.ADiag);
                        ncodes.AddRange(record.BDiag);

                        bool isOr = containsCodesDecision(value, ncodes);

                        // A code of "0" inverts the OR result. Any other code keeps it as it is.
                        if (code == "0")
                        {
                            return !isOr;
                        }
                        else
                        {
                            return isOr;
                        }

                    // The condition passes outright when the code itself is among the visit's
                    // ExtraVarVals. Otherwise the counting codes decide. containsCodes returns
                    // false for an empty code or a null list.
                    case "PROCPROP":
                        bool cCheckProc = false;
                        if (!containsCodes(code, record.ExtraVarVals))
                        {
                            cCheckProc = CheckCountingCodes(record, value, code, "PROCPROP");
                        }
                        else {
                            cCheckProc = true;
                        }

                        if (not)
                        {
                            return !cCheckProc;
                        }
                        return cCheckProc;

                    // Passes when the principal diagnosis or any secondary diagnosis is in the
                    // node's values. Only when neither matches does the counting-code check
                    // decide.
                    case "DGPROP":
                        bool cCheckDiag = false;

                        if (!(containCodesDecision(value, record.ADiag)) && !(containsCodesDecision(value, record.BDiag)))
                        {
                            cCheckDiag = CheckCountingCodes(record, value, code, "DGPROP");

                        }
                        else {
                            cCheckDiag = true;
                        }

                        if (not)
                        {
                            return !cCheckDiag;
                        }
                        return cCheckDiag;

                    // The first value's sign picks the direction: a value n of 0 or more requires
                    // Age of at least n, and a negative value -n requires Age of at most n. For
                    // example, "18" passes age 20, and "-17" passes ages up to 17.
                    case "AGELIM":
                        //Defined min age limit (0/1)
                        int ageLimit = 0;
                        // A non-numeric value parses to 0, which every age of 0 or more passes. An
                        // empty value set makes the index throw.
                        int.TryParse(value.value.ToArray()[0], out ageLimit);

                        //currently only 1 element exist
                        if (ageLimit >= 0)
                        {
                            if (record.Age >= Math.Abs(ageLimit))
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            if (record.Age <= Math.Abs(ageLimit))
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }

                    // Checks only the secondary diagnoses against the node's values, inverted by
                    // not.
                    case "DGALT":

                        if (not)
                        {
                            return !containsCodesDecision(value, record.BDiag);
                        }
                        else
                        {
                            return containsCodesDecision(value, record.BDiag);
                        }

                    // Code "R" requires discharge disposition "27", and "E" or "N" requires "13".
                    // Any other code leaves an empty string, which matches only a visit with an
                    // empty disposition.
                    case "DISCDISP":
                        string discdisp = string.Empty;
                        if (code == "R")
                        {
                            discdisp = "27";
                        }
                        else if (code == "E" || code == "N")
                        {
                            discdisp = "13";

                        }
                        if (record.Discdisp == discdisp)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }

                    // A value of "-" always fails. Otherwise the first value must equal the
                    // visit's Gender exactly.
                    case "SEX":
                        if (value.value.ToArray()[0] == "-")
                        {
                            return false;
                        }

                        if (record.Gender == value.value.ToArray()[0])
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }

                    // Passes if any "T" procedure or "T" diagnosis is in the node's values.
                    // Otherwise the counting-code check decides, and not inverts the result.
                    case "TILL":
                        bool cTill = false;
                        if (containsCodesDecision(value, record.TProc) || containsCodesDecision(value, record.TDiag))
                        {
                            cTill = true;
                        }
                        else
                        {
                            cTill = CheckCountingCodes(record, value, code, "TILL");
                        }

                        if (not)
                        {
                            return !cTill;
                        }
                        return cTill;

                    // Passes when Duration is at most the limit; for example, limit 2 and duration
                    // 3 gives false. Both values go through Convert.ToInt32, so non-numeric text
                    // throws.
                    case "DOEDLIM":
                        if (Convert.ToInt32(record.Duration) > Convert.ToInt32(value.value.ToArray()[0]))
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }

                    case "INDLAEG":
                        // Splits the value into a leading operator and its digits, and drops an
                        // optional "-" between them. For example, "<=3" gives operator "<=" with
                        // 3, and "<-1" gives "<" with 1. Missing digits give 0, and text like "3<"
                        // does not match at all.
                        Match m = Regex.Match(value.value.ToArray()[0], @"^(?<op>\D*?)(-)?(?<num>\d*)$");
                        if (m.Success)
                        {
                            int num = 0;
                            Int32.TryParse(m.Groups["num"].Value, out num);
                            switch (m.Groups["op"].Value)
                            {
                                case "=":
                                    return Convert.ToInt32(record.LOS) == num;
                                case "<>":
                                    return Convert.ToInt32(record.LOS) != num;
                                case "<=":
                                    return Convert.ToInt32(record.LOS) <= num;
                                case ">=":
                                    return Convert.ToInt32(record.LOS) >= num;
                                case "<":
                                    return Convert.ToInt32(record.LOS) < num;
                                case ">":
                                    return Convert.ToInt32(record.LOS) > num;
                                // An operator not listed, for example "==", fails the condition.
                                default:
                                    return false;
                            }
                        }
                        else
                        {
                            return false;
                        }

                    // Only the first value in enumeration order is compared, so INDM, PT and KT
                    // conditions expect a single value to compare against.
                    case "INDM":
                        if (record.AdmissionStatus == value.value.ToArray()[0])
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }

                    case "PT":
                        if (record.AdmissionType == value.value.ToArray()[0])
                        {
                            return true;
                        }

                        return false;
                    case "KT":
                        if (record.ContactReason == value.value.ToArray()[0])
                        {
                            return true;
                        }
                        return false;

                    // For ICD the "-" was not stripped above, so only a code of exactly "-"
                    // negates the test of whether the principal diagnosis is in the ICD lookup.
                    case "ICD":
                        if (code == "-")
                        {
                            return !Drgcodes.ICD.ContainsKey(record.ADiag);
                        }

                        else
                            return Drgcodes.ICD.ContainsKey(record.ADiag);

                    // A visit with no MDC always fails. Otherwise the first value is converted to
                    // a number, so "05" matches MDC 5.
                    case "MDC":
                        if (record.MDC == -1)
                            return false;
                        if (record.MDC == Convert.ToInt16(value.value.ToArray()[0]))
                            return true;
                        else
                            return false;


                    // Moves on to the next decision key, so an unrecognized key never decides the
                    // outcome.
                    default:
                        continue;
                }
            }

            // Reached only when no key matched a known case, and the node then takes its no
            // branch.
            return false;


        }

        /// <summary>
        /// containsCodesDecision
        /// Compares the decision lookups (Diag or Proc) in the decision tree to validate and pass the correct branch 
        /// </summary>
        /// <param name="obj"> decision variable that defines either diag cat, or specific diag/proc </param>
        /// <param name="codes"> The diag or proc from the Stam visit that needs to be validated </param>
        /// <returns> returns if condition passed or failed </returns>
        public static bool containsCodesDecision(Decision obj, IEnumerable<string> codes)
        {
            // A missing decision never matches.
            if (obj == null)
            {
                return false;
            }
            // With a single value, one Contains call on the visit's codes replaces the loop. Both
            // paths give true exactly when the two collections share a code.
            if (obj.value.Count == 1)
            {
                return codes.Contains(obj.value.First());
            }
            foreach (string c in codes)
            {
                if (obj.value.Contains(c))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// containsCodesDecision
        /// Compares the decision lookups (Diag or Proc) in the decision tree to validate and pass the correct branch 
        /// </summary>
        /// <param name="obj"> decision variable that defines either diag cat, or specific diag/proc </param>
        /// <param name="codes"> The diag or proc from the Stam visit that needs to be validated </param>
        /// <returns> returns if condition passed or failed </returns>
        public static bool containCodesDecision(Decision obj, string codes)
        {
            if (obj == null)
            {
                return false;
            }

            // True when the single code, for example a principal diagnosis, is in the decision's
            // value set.
            if (obj.value.Contains(codes))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// CheckCountingCodes
        /// Compares the decision lookups (Proc CC Codes) to validate and pass the correct branch 
        /// </summary>
        /// <param name="stamObj"> Current visit Stam object </param>
        /// <param name="fldValue"> decision variable that defines the proc cc codes </param>
        /// <returns> returns if condition passed or failed </returns>
        public static bool CheckCountingCodes(Stam stamObj, Decision obj, string fldValue, string grpType)
        {
            // A visit without counting-code variable values never passes this check.
            if (stamObj.CountingCodeVarVals != null)
            {

                // A direct hit on the node's own code wins first, before any of the node's values
                // are tried.
                if (stamObj.CountingCodeVarVals.Contains(fldValue))
                {
                    return true;
                }
                else
                {
                    // For PROCPROP codes longer than seven characters that start with one of these
                    // two prefixes, the answer comes only from ExtraVarVals, with no fallback to
                    // the node's values.
                    if (grpType == "PROCPROP" && fldValue.Length > 7)
                    {
                        // These two cases are special that directly maps instead of going through the keys.
                        if (fldValue.Substring(0, 7) == "99S1700" || fldValue.Substring(0, 7) == "99S1100")
                        {
                            return stamObj.ExtraVarVals.Contains(fldValue);
                        }

                    }

                    // Otherwise the check passes if any of the node's values is among the visit's
                    // counting-code variable values.
                    if (stamObj.CountingCodeVarVals.Count > 0)
                    {
                        foreach (string items in obj.value)
                        {
                            if (stamObj.CountingCodeVarVals.Contains(items))
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// containsCodesOR
        /// Compares the decision lookups (Out OR codes) to validate and pass the correct branch 
        /// </summary>
        /// <param name="obj"> decision variable that defines OR *ProcCode/DiagCode optional */* mandatory codes </param>
        /// <param name="Stameobj"> Current visit Stam object </param>
        /// <param name="drgCodes"> DRG codes lookups </param>
        /// <returns> returns if condition passed or failed </returns>
        public static bool containsCodesOR(string obj, string[] codes, ref Codes drgCodes)
        {
            // Check if there that both strings are not null
            if (obj == null || obj == "" || codes == null)
            {
                return false;
            }
            // obj is only checked for being null or empty. The set actually tested is the OR
            // lookup entry keyed "1"; if there is none, the default pair's null Value makes
            // ContainsOR return false.
            return ContainsOR(drgCodes.OR.Where(p => p.Key == "1").FirstOrDefault().Value, codes);


        }

        /// <summary>
        /// ContainsOR
        /// Checks if variable or codes is present
        /// </summary>
        /// <param name="source"> source OR codes to check </param>
        /// <param name="target"> target OR codes to check for</param>
        /// <returns> returns if condition passed or failed </returns>
        public static bool ContainsOR(HashSet<string> source, string[] target)
        {
            // Check if there that both strings are not null
            if (source == null || target == null)
            {
                return false;
            }

            // Returns true on the first target code found in the source set, otherwise false.
            for (int i = 0; i < target.Length; i++)
            {
                if (source.Contains(target[i]))
                {
                    return true;
                }
            }
            return false;


        }

        /// <summary>
        /// containsCodes
        /// Checks if OR codes matches with the codes of variable for Proc
        /// </summary>
        /// <param name="fldValue"> Codes that needs to be checked </param>
        /// <param name="codes"> source of OR codes </param>
        /// <returns> returns if condition passed or failed </returns>
        public static bool containsCodes(string fldValue, IEnumerable<string> codes)
        {
            // Check if there that both strings are not null
            if (fldValue == "" || codes == null)
            {
                return false;
            }

            // An empty search code returns false before the lookup, even if the collection holds
            // an empty string.
            if (codes.Contains(fldValue))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// writePathTraceFile
        /// Write events to trace file for prorfiling
        /// </summary>
        /// <param name="records"> visits </param>
        /// <param name="path"> file path where the outputs will be stored </param>
        public static void writePathTraceFile(string text, string path)
        {

            // Appends one line under the trace lock, creating the file if it is missing. The lock
            // serializes writers only within this process.
            _traceWriteLock.EnterWriteLock();
            try
            {
                // Write the string to a file.
                using (StreamWriter file = new StreamWriter(path, true))
                {
                    file.WriteLine(text);
                    file.Close();
                }
            }
            finally
            {
                _traceWriteLock.ExitWriteLock();
            }




        }

        /// <summary>
        /// WriteToFile
        /// Write errors to file
        /// </summary>
        /// <param name="records"> visits </param>
        /// <param name="path"> file path where the outputs will be stored </param>
        public static void WriteToFile(string text, string path)
        {
            // Appends the error text under its own lock. The caller's file name has no directory,
            // so it resolves against the current working directory.
            _errorLogWriteLock.EnterWriteLock();
            try
            {
                using (StreamWriter file = new StreamWriter(path, true))
                {

                    file.WriteLine(text);
                    file.Close();
                }
            }
            finally
            {
                // Release lock
                _errorLogWriteLock.ExitWriteLock();
            }

        }

        /// <summary>
        /// Writes one line per diagnosis as "record,episode type,episode id,kind,code", with kind
        /// A, B or T. The A line is always written, ending in an empty code when there is no
        /// principal diagnosis.
        /// </summary>
        public static void WriteOutCalcDiagGRP(Stam s, Action<string> calcDiag)
        {
            try
            {
                if (s.ADiag != null && s.ADiag != "")
                {
                    calcDiag(string.Format("{0},{1},{2},A,{3}", s.Recordid, s.Episodetype, s.Episodeid, s.ADiag));
                }
                else {
                    calcDiag(string.Format("{0},{1},{2},A,", s.Recordid, s.Episodetype, s.Episodeid));
                }
                // Secondary diagnoses are written in list order. For a merged visit these include
                // the codes added from the other visits of the episode.
                foreach (string bdiag in s.BDiag)
                {
                    calcDiag(string.Format("{0},{1},{2},B,{3}", s.Recordid, s.Episodetype, s.Episodeid, bdiag));
                }
                foreach (string tdiag in s.TDiag)
                {
                    calcDiag(string.Format("{0},{1},{2},T,{3}", s.Recordid, s.Episodetype, s.Episodeid, tdiag));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Writes principal procedures as kind P and then the others as kind T, in the same line
        /// format as the diagnoses. Any failure surfaces as an ArgumentException with a fixed
        /// message.
        /// </summary>
        public static void WriteOutCalcProcGRP(Stam s, Action<string> calcProc)
        {
            try
            {
                foreach (string pproc in s.PProc)
                {
                    calcProc(string.Format("{0},{1},{2},P,{3}", s.Recordid, s.Episodetype, s.Episodeid, pproc));
                }
                foreach (string tproc in s.TProc)
                {
                    calcProc(string.Format("{0},{1},{2},T,{3}", s.Recordid, s.Episodetype, s.Episodeid, tproc));
                }
            }
            catch
            {
                throw new ArgumentException("Could not write all procedures.", "Exiting program.. ");
            }
        }
    }
    #endregion 
}
