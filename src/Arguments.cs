using System.Collections.Generic;

namespace Telbezo.Evdavia.Update
{
	/// <summary>
	/// Command line argument parsing.
	/// Works with commandline style & syntax.
	/// </summary>
	public class Arguments
	{
		#region Fields

		private readonly Dictionary<string, string> arguments = new Dictionary<string, string>();

		#endregion
	
		#region Ctor

        /// <summary>
		/// Parse the <paramref name="args"/>
		/// </summary>
		/// <param name="args">Commandline arguments</param>
		public Arguments(string[] args)
		{
			if (args != null)
			{
				var expectvalue = false;
				string lastparm = "";
				foreach (string arg in args)
				{
					// A leading '-' marks a name, and the next argument not starting with '-'
					// becomes its value. ["-a","1","b"] gives a="1" and b="", and ["-a","-b"]
					// gives both "". A value can never itself start with '-', and a repeated name
					// mid-list takes its latest value.
					if (arg[0] == '-')
					{
						// Parameter
						if (expectvalue)
						{
							// Last parameter was empty
							arguments[lastparm] = "";
						}

					    lastparm = arg.Substring(1);
						
						expectvalue = true;
					}
					else
					{
						//parameter value or standalone argument
						if (expectvalue) // value
						{
							arguments[lastparm] = arg;
							expectvalue = false;
						}
						else // standalone
						{
                            lastparm = arg;
                            
                            arguments[lastparm] = "";							
						}
					}
				}

				// A trailing name is set to "" only if not already present, so "-a 1 -a" leaves
				// a="1".
				if (expectvalue && !arguments.ContainsKey(lastparm))
				{
					// Last parameter was empty
					arguments.Add(lastparm, "");
				}
			}
		}

		#endregion

		#region Indexer

		/// <summary>
		/// Retrieve a parameter value if it exists
		/// </summary>
		/// <remarks>(overriding C# indexer property)</remarks>
		public string this[string param]
		{
			get
			{
				// Throws KeyNotFoundException for an unknown name; call Contains first.
				return arguments[param];
			}
		}

		#endregion
		
		#region Method

		/// <summary>
		/// checks if a parameter exists (standalone argument or with value) for the current program argument.
		/// returns false if not
		/// </summary>
		/// <param name="param"></param>
		/// <returns></returns>
		public bool Contains(string param)
		{
			return arguments.ContainsKey(param);
		}

		#endregion

        #region Override



        public override string ToString()
        {
            var output = "";

            foreach (var arg in arguments)
            {
                // Each entry is written as "key value " with a trailing space.
                output += arg.Key + ' ' + arg.Value + ' ';
            }

            return output;
        }


        #endregion


    }
}
