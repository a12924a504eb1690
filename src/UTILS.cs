/*
 * Maps enum members to and from display text, using a member's DescriptionAttribute when it has
 * one and its name otherwise.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace PelnoNor
{

    public class EnumUtils
    {
        public static String stringValueOf(Enum value)
        {
            // A value with no single named field, such as a flags combination, has no FieldInfo
            // and falls back to ToString.
            FieldInfo fi = value.GetType().GetField(value.ToString());
            if (null != fi)
            {
                DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                if (attributes.Length > 0) return attributes[0].Description;
            }
                return value.ToString();
            }

        public static Object enumValueOf(String value,Type enumType)
        {
                String[] names = Enum.GetNames(enumType);
                foreach (String name in names)
                {
                    // The first member whose display text equals the input wins; undecorated
                    // members match by name, decorated ones only by description.
                    if (stringValueOf((Enum)Enum.Parse(enumType, name)).Equals(value)) { return Enum.Parse(enumType, name); }
                }

                throw new ArgumentException("The string is not a description or value of the specified enum.");
            }

   
    }

    

}
