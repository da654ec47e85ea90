using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace TaltaRen
{
    /// <summary>
    /// Reflection helpers that take a property written as a lambda, such as () =&gt; obj.Prop.
    /// </summary>
    class AttributeUtilities
    {
        /// <summary>
        /// Get the PropertyInfo for the specified property in the object.
        /// </summary>
        /// <typeparam name="T">Type of the property.</typeparam>
        /// <param name="propertyLambda"></param>
        /// <returns>PropertyInfo object</returns>
        public static System.Reflection.PropertyInfo GetPropertyInfo<T>(System.Linq.Expressions.Expression<Func<T>> propertyLambda)
        {
            // Throws when the lambda body is not a member access or points to a field, after
            // writing the failure to the console, so callers see the real cause.
            System.Reflection.PropertyInfo returnPropertyInfo = null;

            try
            {
                MemberExpression me = propertyLambda.Body as MemberExpression;
                if (me == null)
                {
                    throw new Exception(string.Format("Expression '{0}' doesn't refers to a property.", propertyLambda.ToString()));
                }

                returnPropertyInfo = me.Member as PropertyInfo;
                if (returnPropertyInfo == null)
                {
                    throw new Exception(string.Format("Expression '{0}' refers to a field, not a property.", propertyLambda.ToString()));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0}: Exception occurred - {1}.", Utilities.__FUNCTION__, ex.Message);
                throw;
            }

            return returnPropertyInfo;
        }

        /// <summary>
        /// Get the external attributes for the class property, note that the property is a Lamda expression.
        /// </summary>
        /// <typeparam name="T">Type of the property.</typeparam>
        /// <param name="propertyLambda"></param>
        /// <returns></returns>
        public static object[] GetCustomAttributes<T>(System.Linq.Expressions.Expression<Func<T>> propertyLambda, 
            System.Type attributeType)
        {
            // GetPropertyInfo throws if the lambda does not point to a property.
            System.Reflection.PropertyInfo propInfo = AttributeUtilities.GetPropertyInfo<T>(propertyLambda);
            // A null attributeType returns all inherited custom attributes.
            if (attributeType == null)
            {
                return propInfo.GetCustomAttributes(true);
            }
            else
            {
                return propInfo.GetCustomAttributes(attributeType, true);
            }
        }

        /// <summary>
        /// Get the external attribute for the class property, note that the property is a Lamda expression.
        /// </summary>
        /// <typeparam name="T">Type of the property.</typeparam>
        /// <param name="propertyLambda"></param>
        /// <returns></returns>
        public static object GetCustomAttribute<T>(System.Linq.Expressions.Expression<Func<T>> propertyLambda, 
            System.Type attributeType)
        {
            System.Reflection.PropertyInfo propInfo = AttributeUtilities.GetPropertyInfo<T>(propertyLambda);
            // GetCustomAttribute throws AmbiguousMatchException if more than one attribute of the
            // type is applied, and returns null if none is.
            return propInfo.GetCustomAttribute(attributeType, true);
        }

        /// <summary>
        /// Get the specific property accessor/value pair from the Attribute object.
        /// This function lets you get a method_access/value pair for a "job" attribute
        /// that is being used by the system.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="propertyLambda"></param>
        /// <param name="attributeType"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        public static object Get<T>(System.Linq.Expressions.Expression<Func<T>> propertyLambda, 
            System.Type attributeType, string propertyName)
        {
            object attributeObject = AttributeUtilities.GetCustomAttribute<T>(propertyLambda, attributeType);
            // The value is read from the found attribute instance. It throws if propertyName does
            // not exist on attributeType or if the attribute is missing from the property.
            var x = attributeType.GetProperty(propertyName).GetValue(attributeObject);

            return x;
        }
    }
}
