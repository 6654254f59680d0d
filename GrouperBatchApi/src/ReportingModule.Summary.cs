/*
 * Writes the end-of-batch report output. For each configured report, a report typed "summary" is
 * passed to ReportSummaryFields along with the batch totals, and a report whose type contains
 * "Calculated" writes one comma-separated line per counted key in each section. Report definitions
 * in _reportSchema.reports and writers in files are matched by index, so both must be in the same
 * order and files must hold a writer for every report.
 */
using System;
using System.IO;
using System.Text;

namespace GrouperBatchApi
{
    internal partial class ReportingModule
    {
        public bool Summary(string BatchVersion, string DBVersion, long episodesProcessed, long episodesErrored, long payloadsProcessed, long payloadsErrored, DateTime BatchEndTime, DateTime BatchStartTime, string inputFile, string outputFile, string rdfFile, string tVersion)
        {
            StringBuilder sb = new StringBuilder(1024);
            for (int fileCount = _reportSchema.reports.Length, f = 0; f < fileCount; f++)
            {
                ReportFile rFile = _reportSchema.reports[f];
                StreamWriter sw = files[f];
                // Reports with a null or empty type write nothing here.
                if (!string.IsNullOrEmpty(rFile.reportType))
                {
                    if (rFile.reportType == "summary")
                    {
                        ReportSummaryFields(rFile, sb, sw, BatchVersion, DBVersion, episodesProcessed, episodesErrored, payloadsProcessed, payloadsErrored, BatchEndTime, BatchStartTime, inputFile, outputFile, rdfFile, tVersion);
                    }
                    else if (rFile.reportType.Contains("Calculated") && rFile.sections != null)
                    {
                        // One builder is reused for every row and cleared before each key, so no
                        // text carries over from one row to the next.
                        StringBuilder value = new StringBuilder(1000);
                        foreach (Section s in rFile.sections)//build counter to be output
                        {
                            if (s.outputs != null)
                            {//output counter 
                                // Rows come only from the keys of the section's first counter.
                                // Each key is a comma-joined list of fields, and its count is
                                // handed to every counter lookup below.
                                foreach (var key in s.counts[0].dvalue.Keys)
                                {
                                    long count = s.counts[0].dvalue[key].count;
                                    string[] keyFields = key.Split(new char[] { ',' });
                                    value.Clear();
                                    for (int i = 0; i < s.outputs.Length; i++)
                                    {
                                        ReportField rField = s.outputs[i];
                                        // The comma goes before every column except the first, so
                                        // a row has no trailing separator.
                                        if (i > 0)
                                        {
                                            value.Append(",");
                                        }
                                        if (rField.placeholder)
                                        {
                                            // Placeholder columns write their configured text as
                                            // it is, whatever the key.
                                            value.Append(rField.value);
                                        }
                                        else if (rField.name == "key")
                                        {
                                            // The field index is 1-based. For example, key "A,B"
                                            // with index 2 writes "B".
                                            value.Append(keyFields[rField.index - 1]);
                                        }
                                        else
                                        {
                                            // A name holding a comma refers to two counters, and
                                            // the column shows the first minus the second. A name
                                            // without a comma is a single counter lookup.
                                            string[] counterParseString = rField.name.Split(new char[] { ',' });
                                            if (counterParseString.Length < 2)
                                            {
                                                string counterValue = GetCounterValue(counterParseString[0], rField, key, s, count);
                                                value.Append(counterValue);
                                            }
                                            else
                                            {//has two counters, do calculation from counter value to get output value
                                                string counterValue0 = GetCounterValue(counterParseString[0], rField, key, s, count);
                                                string counterValue1 = GetCounterValue(counterParseString[1], rField, key, s, count);

                                                long counter0, counter1;
                                                // When both values parse as longs, their difference
                                                // is written: "10" and "3" give "7". If either does
                                                // not parse, both raw texts are joined with a hyphen
                                                // instead, as in "10-n/a".
                                                if (long.TryParse(counterValue0, out counter0) && long.TryParse(counterValue1, out counter1))
                                                {
                                                    value.Append(string.Format("{0}", (counter0 - counter1)));
                                                }
                                                else
                                                {
                                                    value.Append(string.Format("{0}-{1}", (counterValue0), (counterValue1)));
                                                }
                                            }
                                        }
                                    }
                                    // Each key in each section produces exactly one line in this
                                    // report's file.
                                    sw.WriteLine(value.ToString());
                                }
                            }
                        }
                    }
                }
            }
            // The result is true on every path, so callers cannot use it to detect a failed write.
            return true;
        }
    }
}
