/*
 * Reads the comma-separated tags key from the TAGS section and returns the trimmed, non-blank
 * entries.
 */
using System;
using System.Collections.Generic;

namespace MilaLia.Neutro.Agent
{
    class TagFile : IniFile
    {
        internal TagFile(string filePath) : base(filePath)
        {
        }

        internal List<string> GetTags()
        {
            string tags = this.GetValue("TAGS", "tags");
            char[] separators = { ',' };
            List<string> rawTags = new List<string>(tags.Split(separators));
            List<string> resTags = new List<string>();
            logger.Debug("Apply Tags ({0})", tags);
            foreach (string rawTag in rawTags)
            {
                // Example: " gpu, ,fast" gives gpu and fast; a missing key reads as empty and
                // gives no tags.
                if (!string.IsNullOrWhiteSpace(rawTag))
                {
                    resTags.Add(rawTag.Trim());
                }
            }
            return resTags;
        }
    }
}
