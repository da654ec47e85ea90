/*
 * Attaches one or more string values to enums, types, members and fields, and reads a value back
 * through a property lambda.
 */
using System;
using System.Linq.Expressions;

namespace TaltaRen
{
    [AttributeUsage(AttributeTargets.Class |
        AttributeTargets.Struct |
        AttributeTargets.Enum |
        AttributeTargets.Constructor |
        AttributeTargets.Method |
        AttributeTargets.Property |
        AttributeTargets.Field,
        AllowMultiple = true)]
    public sealed class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            Value = value;
        }

        public string Value
        {
            get;
            private set;
        }

        /// <summary>
        /// Passes the lambda, this attribute's type and the property name "Value" to
        /// AttributeUtilities.Get and casts its result to string.
        /// </summary>
        public static String Get<T>(Expression<Func<T>> propertyLambda)
        {
            return (string)AttributeUtilities.Get(propertyLambda, typeof(StringValueAttribute), "Value");
        }
    }
}
