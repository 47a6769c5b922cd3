using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ToolsF.Classes
{
	public class EnumService
	{
		public static T GetAttribute<T>(Enum e, T defaultIfNull)
		{
			return GetAtt<T>(e, defaultIfNull);
		}

        /// <summary>
        /// Appends one entry per enum member to the caller's list, so that list is changed, then
        /// returns a new list without nulls; with a null default and 3 members of which 1 lacks the
        /// attribute, the result holds 2 entries while the passed list holds 3.
        /// </summary>
        public static List<T> GetAtts<T>(Type enumType, List<T> list, T defaultIfAttNotExist)
        {
            foreach (Enum value in Enum.GetValues(enumType))
            {
                list.Add(GetAtt(value, defaultIfAttNotExist));
            }

            list = list.Where(x => x != null).ToList();
            return list;
        }
        public static T GetAtt<T>(Enum value, T defaultIfAttNotExist)
        {
            // A combined flags value or an undefined number gives a name with no matching field,
            // so fieldInfo is null and the default is returned.
            FieldInfo fieldInfo = value.GetType().GetField(value.ToString());
            // Inherited attributes are ignored, and if several match only the first is returned.
            var att = fieldInfo?.GetCustomAttributes(typeof (T), false);

            if (att != null && att.Length > 0)
                return (T)att[0];

            return defaultIfAttNotExist;
        }

        public static T GetPropertyAtt<T>(string propertyName, Type ownerType, T defaultIfAttNotExist)
        {
            // A missing property gives null, which the overload below turns into the default.
            return GetPropertyAtt<T>(ownerType.GetProperty(propertyName), defaultIfAttNotExist);
        }

        public static T GetPropertyAtt<T>(PropertyInfo propertyInfo, T defaultIfAttNotExist)
        {
            var attlist = propertyInfo?.GetCustomAttributes(typeof (T), false);

            if (attlist != null && attlist.Length > 0)
                return (T)attlist[0];
            return defaultIfAttNotExist;
        }


        /// <summary>
        /// Returns a new list of every matching attribute, or the caller's default list itself when
        /// none match.
        /// </summary>
        public static List<T> GetAtts<T>(Type type, List<T> defaultIfAttNotExist)
        {
            var attlist = type?.GetCustomAttributes(typeof(T), false);

            if (attlist != null && attlist.Length > 0)
            {
                var a = new List<T>();
                a.AddRange(attlist.Cast<T>());
                return a;
            }
            return defaultIfAttNotExist;
        }

        public static T GetAtt<T>(Type type, T defaultIfAttNotExist)
        {
            var att = type?.GetCustomAttributes(typeof(T), false);

            if (att != null && att.Length > 0)
                return (T)att[0];

            return defaultIfAttNotExist;
        }
	}
}
