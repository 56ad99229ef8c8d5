/*
 * Parses a string of {$key|value$} entries into a dictionary, splitting on each of the characters
 * {, $ and } separately and dropping empty keys; a later duplicate key overwrites an earlier
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARSATO.CoDesign.lib
{
    public class ParaHelper
    {
        public static Dictionary<string, string> GetParas(string paras)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            // For example {$a|1$}{$b$} yields a=1 and b with an empty value; from a|1|2 only 1 is
            // kept.
            var arr = paras.Split("{$}".ToArray());
            foreach (string para in arr)
            {
                string k = "";
                string v = "";
                if (para.Contains("|"))
                {
                    var kv = para.Split('|');
                    k = kv[0];
                    v = kv[1];
                }
                else
                {
                    k = para;
                }
                if (k == "") continue;

                if (dict.ContainsKey(k))
                {
                    dict[k] = v;
                }
                else
                {
                    dict.Add(k, v);
                }
            }
            return dict;
        }
    }
}
