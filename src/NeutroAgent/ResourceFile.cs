/*
 * Maps raw resource strings to tag names using an INI section whose keys are tags and whose values
 * are case-insensitive regular expressions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MilaLia.Neutro.Agent
{
    class ResourceFile : IniFile
    {
        internal ResourceFile(string filePath) : base(filePath)
        { 
        }

        internal List<string> GetResourceTags(string category, params string[] rawResourceList)
        {
            List<string> resources = new List<string>();
            // Example: keys win10=Windows 10 and win=Windows with the raw value "Microsoft Windows
            // 10 Pro" yield both tags, in key order.
            List<string> tagsRegex = this.GetKeysValues(category);
            foreach (string rawRes in rawResourceList)
            {
                logger.Trace("Found raw Resource for category ({0}): ({1})", category, rawRes);
                for (int i = 0; i < tagsRegex.Count;)
                {
                    // Splitting at the first '=' only lets a regex itself contain '='.
                    string[] tagRegexPair = tagsRegex.ElementAt(i).Split(new[] { '=' }, 2);
                    Regex checkRE = new Regex(tagRegexPair[1], RegexOptions.IgnoreCase);
                    if (checkRE.IsMatch(rawRes))
                    {
                        logger.Debug("Tag ({0}) for Resource ({1})", tagRegexPair[0], rawRes);
                        resources.Add(tagRegexPair[0]);
                        // A matched tag is removed from the candidates, so each tag is returned at
                        // most once per call even if several raw values match it. The index i
                        // stays put because the next entry has moved into this position.
                        tagsRegex.RemoveAt(i);
                    }
                    else {
                        i++;
                    }
                }
            }
            return resources;
        }

        internal List<string> GetResourceTags(string category, List<string> rawResource)
        {
            return GetResourceTags(category, rawResource.ToArray());
        }
    }
}
