using System;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

namespace FlowAppWrapper
{
    /// <summary>
    /// Parses arguments of the form +name or ;name, each optionally followed by a value, into a
    /// dictionary. Only the first occurrence of a name is kept; later duplicates are ignored.
    /// </summary>
    public class ArgumentsParser
    {
        public StringDictionary Parameters;

        public ArgumentsParser(String[] Args)
        {
            Parameters = new StringDictionary();
            // Only a + or ; followed by a letter starts a name, and the lookahead keeps the letter
            // in the name: "+debug" splits into "" and "debug". Anything else is treated as a
            // value.
            Regex Splitter = new Regex(@"^[+;](?=[A-Za-z]{1,})",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            // Strips one optional leading and one optional trailing quote, so 'abc' and "abc" both
            // become abc.
            Regex Remover = new Regex(@"^['""]?(.*?)['""]?$",
                RegexOptions.IgnoreCase | RegexOptions.Compiled);

            String Parameter = null;
            String[] Parts;

            // Valid parameters forms:
            // {+, ;}(A-Za-z0-9)+
            foreach (string txt in Args)
            {
                // Look for new parameters (+,;). If the current argument starts with
                // a - or / and the rest of the string has more text -so that it's not
                // a path-, the string is split so that we can examine a new parameter.
                // The rest of the code looks for different variants of the same 
                // key/value mapping.
                Parts = Splitter.Split(txt, 3);

                switch (Parts.Length)
                {
                    // Found a value (for the last parameter found (space separator))
                    case 1:
                        // A value with no pending name is dropped.
                        if (Parameter != null)
                        {
                            if (!Parameters.ContainsKey(Parameter))
                            {
                                Parts[0] =
                                    Remover.Replace(Parts[0], "$1");
                                Parameters.Add(Parameter, Parts[0]);
                            }
                            Parameter = null;
                        }
                        // else Error: no parameter waiting for a value (a bad argument)
                        break;
                    // Found just a parameter. If the next argument is not a parameter 
                    // and doesn't have - or /, it may be a value.
                    case 2:
                        // The previous parameter didn't have any value, so we make
                        // it have an empty value
                        if (Parameter != null)
                        {
                            // A name followed directly by another name is stored as "true".
                            if (!Parameters.ContainsKey(Parameter))
                                Parameters.Add(Parameter, "true");
                        }

                        // Update the new parameter...
                        Parameter = Parts[1];
                        break;
                    // The argument is well formed, so store the parameter and key {+, ;} parameter 
                    case 3:
                        // The previous parameter didn't have any value, so we make
                        // it have an empty value
                        if (Parameter != null)
                        {
                            if (!Parameters.ContainsKey(Parameter))
                                Parameters.Add(Parameter, "true");
                        }

                        // Update the new parameter...
                        Parameter = Parts[1];

                        if (!Parameters.ContainsKey(Parameter))
                        {
                            Parts[2] =
                                Remover.Replace(Parts[2], "$1");
                            Parameters.Add(Parameter, Parts[2]);
                        }

                        Parameter = null;
                        break;
                }
            }

            // Is there any parameter without an empty value?
            if (Parameter != null)
            {
                // A name at the end of the list also gets "true", so "+a +b x" gives a=true and
                // b=x.
                if (!Parameters.ContainsKey(Parameter))
                    Parameters.Add(Parameter, "true");
            }
        }

        // Retrieve a parameter value if it exists 
        public String this[String Param]
        {
            get
            {
                // StringDictionary ignores key case and returns null for a missing key.
                return(Parameters[Param]);
            }
        }
    }
}
