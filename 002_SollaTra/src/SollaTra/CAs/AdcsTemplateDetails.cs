/*
 * Wraps a map from property name to its list of string values, offering lookup by name and a fresh
 * list of all names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SollaTra.CAs
{
    public class AdcsTemplateDetails
    {
        private Dictionary<String, List<String>> m_details;
        public AdcsTemplateDetails(Dictionary<string, List<string>> details)
        {
            m_details = details;
        }

        public List<string> getValues(string property)
        {
            List<string> v = null;
            // A missing property leaves v null, so callers get null rather than an exception.
            m_details.TryGetValue(property, out v);
            return v;
        }

        public List<string> getKeys()
        {
            return m_details.Keys.ToList();
        }
    }
}
