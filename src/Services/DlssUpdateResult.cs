/*
 * Collects counts, skipped files and error messages from an update run and formats them into one
 * message.
 */
using System;
using System.Collections.Generic;

namespace dlss_updater.Services
{
    internal sealed class DlssUpdateResult
    {
        public int UpdatedFiles { get; set; }

        public int AlreadyCurrentFiles { get; set; }

        public List<string> SkippedFiles { get; } = new List<string>();

        public List<string> Errors { get; } = new List<string>();

        public string GetSummary()
        {
            string summary = "Updated " + UpdatedFiles + " file(s). " + AlreadyCurrentFiles + " file(s) were already current.";

            if (SkippedFiles.Count > 0)
            {
                // Only the number of skipped files is reported, not their names.
                summary += " " + SkippedFiles.Count + " file(s) skipped for version compatibility.";
            }

            if (Errors.Count > 0)
            {
                summary += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, Errors);
            }

            return summary;
        }
    }
}
