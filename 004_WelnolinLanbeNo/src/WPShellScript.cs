/*
 * Expands $(tag) placeholders in a string with values taken from an entity. Expand finds each
 * placeholder with a regex, strips the "$(" and ")" wrapper, and asks a lookup built by GetFunc
 * for the tag's value. The lookup answers date tags itself and passes other tags to a function
 * specific to call parties or sessions. Evaluate returns true only for a null or empty expression.
 */
using Welnolin.LanbeNo.Softphone;
using Welnolin.LanbeNo.Sessions;
using System;
using System.Text.RegularExpressions;

namespace Welnolin.LanbeNo
{
 public static class WPShellScript
 {
  /// <summary>
  /// Matches "$(" up to the first ")", with no nesting; the whole match is captured as group 1.
  /// </summary>
  private static readonly Regex ms_Regex = new Regex(@"(\$\([^\)]*\))");
        
        public static bool Evaluate(string expression, IEntity entity)
        {
            Constraints.NotNull(entity, "entity");

            if (string.IsNullOrEmpty(expression))
                return true;
      
            return false;
        }

        public static string Expand(string s, IEntity entity)
        {
            Constraints.NotNull(entity, "entity");

            if (string.IsNullOrEmpty(s))
                return string.Empty;


            var f = GetFunc(entity);
            s = ms_Regex.Replace(s, m =>
                {
                 // get tag
                 var x = m.Groups[1].Value;
                 // Drops the two-character "$(" prefix and the closing ")", so "$(name)" becomes
                 // "name".
                 x = x.Substring(2, x.Length - 3);
                 // An empty "$()" is replaced by nothing without calling the lookup.
                 if (x.Length == 0)
                  return string.Empty;
             
                 return f(x);
                }
            );            
            

            return s;
        }

        private static Func<string, string> GetFunc(IEntity entity)
        {
            Func<string, string> f = null;
            if (entity is SPCallParty)
            {
                var cp = (SPCallParty)entity;
                f = s =>
                {
                 switch (s)
                 {
                  case "callid":
                    return cp.ObjectId;
                 }
                 return null;
                };
            }
            else if (entity is WPSession ss)
            {
                f = s =>
                {
                 switch (s)
                 {
                  case "name":
                    return ss.IdentityDataObject.GivenName;
                 }
                 return null;
                };
            }
            return (s) =>
            {
             // Tags are lowercased before matching, so "DateNow" works, but the entity functions
             // only ever see lowercase tags.
             s = s.ToLower();
             switch (s)
             {
              case "datenow":
                return DateTime.Now.ToString("yyyy-MM-dd");
              case "datetimenow":
                return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
              default:
                // f stays null for entities that are neither call parties nor sessions, so their
                // non-date tags give null.
                return f?.Invoke(s);
             }
            };
        }
    }
}
