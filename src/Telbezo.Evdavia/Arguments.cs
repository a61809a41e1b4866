using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Text.RegularExpressions;

namespace Telbezo.Evdavia
{
    public class Arguments
    {
        private readonly StringDictionary parameters;

        public Arguments(IEnumerable<string> args)
        {
            parameters = new StringDictionary();
            
            // Splits off a leading -, -- or / and then the first = or :. The limit of 3 keeps
            // later separators in the value, e.g. /param3:"Test-:-work" gives "", "param3",
            // "\"Test-:-work\"".
            Regex splitter = new Regex(@"^-{1,2}|^\/|=|:", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            // Strips at most one leading and one trailing quote of either kind, e.g. 'abc' gives
            // abc.
            Regex remover = new Regex(@"^['""]?(.*?)['""]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

            string parameter = null;

            // Valid parameters forms:
            // {-,/,--}param{ ,=,:}((",')value(",'))
            // Examples: 
            // -param1 value1 --param2 /param3:"Test-:-work" 
            //   /param4=happy -param5 '--=nice=--'

            foreach (var txt in args)
            {
                // Look for new parameters (-,/ or --) and a
                // possible enclosed value (=,:)
                var parts = splitter.Split(txt, 3);
                // Text without a leading -, -- or / gives a non-empty first part and is taken
                // whole as a value, so a=b is not split.
                if (parts[0].Length > 0)
                {
                    // No leading -, / or --: the whole text is a value
                    parts = new[] { txt };
                }

                // One part is a value for the pending parameter, two parts are a bare parameter,
                // and three parts are a parameter with its value.
                switch (parts.Length)
                {
                    // Found a value (for the last parameter 
                    // found (space separator))
                    case 1:
                        if (parameter != null)
                        {
                            // StringDictionary keys are case-insensitive, and the first occurrence
                            // wins, so a later -C value is ignored after -c.
                            if (!parameters.ContainsKey(parameter))
                            {
                                parts[0] =
                                    remover.Replace(parts[0], "$1");

                                parameters.Add(parameter, parts[0]);
                            }
                            parameter = null;
                        }
                        break;
                    // Found just a parameter
                    case 2:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (parameter != null)
                        {
                            // A pending parameter followed by another parameter gets the value
                            // "true".
                            if (!parameters.ContainsKey(parameter))
                                parameters.Add(parameter, "true");
                        }
                        parameter = parts[1];
                        break;
                    // Parameter with enclosed value
                    case 3:
                        // The last parameter is still waiting. 
                        // With no value, set it to true.
                        if (parameter != null)
                        {
                            if (!parameters.ContainsKey(parameter))
                                parameters.Add(parameter, "true");
                        }

                        parameter = parts[1];

                        // Remove possible enclosing characters (",')
                        if (!parameters.ContainsKey(parameter))
                        {
                            parts[2] = remover.Replace(parts[2], "$1");
                            parameters.Add(parameter, parts[2]);
                        }

                        parameter = null;
                        break;
                }
            }
            // In case a parameter is still waiting
            if (parameter != null)
            {
                if (!parameters.ContainsKey(parameter))
                    parameters.Add(parameter, "true");
            }
        }

        public string this[string parameterName]
        {
            // A name that was not given returns null.
            get { return (parameters[parameterName]); }
        }

        /// <summary>
        /// Does the parameters include the given parameter?
        /// </summary>
        public bool Contains(string parameterName)
        {
            return parameters.ContainsKey(parameterName);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder("Params:");
            // StringDictionary stores keys in lower case, so names appear lower-cased here.
            foreach (string parameter in parameters.Keys)
            {
                sb.Append(" ");
                sb.Append(parameter);
                sb.Append("=");
                sb.Append(parameters[parameter]);
            }
            return sb.ToString();
        }
    }
}
