/*
 * Converts identifiers between styles: PascalCase to lowercase underscore form when the
 * Dataglot.SplitParameterWordsWithUnderscore setting is true, and underscore names to PascalCase.
 */
using System.Text;
using System.Globalization;

namespace Dataglot
{
	public class NameUtils
	{
		public static string SplitParameterWordsWithUnderscore(string name)
		{

			// Reads the setting through a new DbConfigUtils on every call; with it off the name is
			// returned unchanged.
			if (new DbConfigUtils().SplitParameterWordsWithUnderscore())
			{

				StringBuilder changed = new StringBuilder();
				int counter = 0;
				foreach (char c in name)
				{
					// A char counts as upper when upper-casing leaves it unchanged, which includes
					// digits and symbols; an underscore goes before each such char except the
					// first one seen, so UserName becomes user_name, userName becomes username and
					// Line2 becomes line_2.
					if (((c.ToString()) == (c.ToString().ToUpper())))
					{
						if (counter != 0)
						{
							changed.Append("_");
						}
						changed.Append(c.ToString().ToLower());
						counter++;
					}
					else
						changed.Append(c);
				}
				return (changed.ToString().ToLower());
			}
			else
				return name;
		}

		public static string ConvertToCSharp(string name)
		{
			//  names like tbl_Group become TblGroup, which we want folded.
			name = name.Replace("_", " ");
			// Fixed en-US casing; ToTitleCase keeps all-uppercase words, so user_id gives UserId
			// but USER_ID gives USERID.
			TextInfo info = new CultureInfo("en-US").TextInfo;

			name = info.ToTitleCase(name);
			name = name.Replace(" ", "");

			return name;
		}
	}

}
