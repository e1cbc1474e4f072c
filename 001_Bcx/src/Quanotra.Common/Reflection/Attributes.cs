/*
 * Reads custom attributes, without inheritance, from a type, from a member named in a lambda, from
 * a constant field or from an enum value. The lambda overloads never compile or run the lambda.
 * Each passes its body to the private Get, which picks the reflected member by expression kind:
 * member access, constant or method call. Any other body gives an empty result, and the raw arrays
 * are cast to the requested attribute type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Quanotra.Reflection
{
    public static class Attributes
    {
        public static IEnumerable<TAttribute> Get<TAttribute, TClass>()
        {
            return typeof(TClass)
                .GetCustomAttributes(typeof(TAttribute), inherit: false)
                .Cast<TAttribute>();
        }


        /// <summary>
        /// Only the body is read, so () =&gt; item.Name yields the attributes of the Name field or
        /// property and item is never evaluated.
        /// </summary>
        public static IEnumerable<TAttribute> Get<TAttribute, TMember>(Expression<Func<TMember>> lambda)
            where TAttribute : Attribute
        {
            return Get(typeof(TAttribute), lambda.Body).Cast<TAttribute>();
        }


        /// <summary>
        /// A body such as () =&gt; service.Run(x) is a method call, so the attributes of Run are
        /// returned and the arguments are not evaluated.
        /// </summary>
        public static IEnumerable<TAttribute> Get<TAttribute>(Expression<Action> lambda)
            where TAttribute : Attribute
        {
            return Get(typeof(TAttribute), lambda.Body).Cast<TAttribute>();
        }


        /// <summary>
        /// Same as the other lambda forms but with a parameter, as in x =&gt; x.Name, so no
        /// instance is needed.
        /// </summary>
        public static IEnumerable<TAttribute> Get<TAttribute, TClass, TMember>(Expression<Func<TClass, TMember>> lambda)
            where TAttribute : Attribute
        {
            return Get(typeof(TAttribute), lambda.Body).Cast<TAttribute>();
        }


        public static IEnumerable<TAttribute> Get<TAttribute, TClass>(Expression<Action<TClass>> lambda)
            where TAttribute : Attribute
        {
            return Get(typeof(TAttribute), lambda.Body).Cast<TAttribute>();
        }


        public static IEnumerable<TAttribute> GetConstantAttributes<TAttribute, TClass>(string constantFieldName)
            where TAttribute : Attribute
        {
            // FlattenHierarchy lets the lookup also find public and protected constants declared
            // on base classes.
            const BindingFlags BindingAttr = BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

            return typeof(TClass)
                .GetFields(BindingAttr)
                // We assume that there is only one field matching this name.
                .Where(fi => fi.IsLiteral && !fi.IsInitOnly && fi.Name == constantFieldName)
                .Single()
                .GetCustomAttributes(typeof(TAttribute), inherit: false)
                .Cast<TAttribute>();
        }


        public static IEnumerable<TAttribute> GetEnumAttributes<TAttribute, TEnum>(TEnum value)
            where TAttribute : Attribute
        {
            // The member is found by its name, so a value with no named member, such as an
            // undefined number that prints as digits, gets no field and the empty result.
            var fieldInfo = value.GetType().GetField(value.ToString());
            if (fieldInfo != null)
            {
                return fieldInfo
                    .GetCustomAttributes(typeof(TAttribute), inherit: false)
                    .Cast<TAttribute>();
            }
            return Enumerable.Empty<TAttribute>();
        }


        private static object[] Get(this Type attributeType, Expression expression)
        {
            if (expression is MemberExpression)
            {
                var memberExpression = (MemberExpression)expression;
                return memberExpression.Member.GetCustomAttributes(attributeType, inherit: false);
            }
            // This branch handles bodies that are constants, such as an enum member, by finding
            // the field named by the value's text; a constant whose text names no field falls
            // through to the later checks.
            if (expression is ConstantExpression)
            {
                var constant = (ConstantExpression)expression;
                var fieldInfo = constant.Type.GetField(constant.Value.ToString());
                if (fieldInfo != null)
                {
                    return fieldInfo.GetCustomAttributes(attributeType, inherit: false);
                }
            }
            if (expression is MethodCallExpression)
            {
                var methodCallExpression = (MethodCallExpression)expression;
                return methodCallExpression.Method.GetCustomAttributes(attributeType, inherit: false);
            }
            return Empty;
        }

        /// <summary>
        /// One shared zero-length array is returned for every unmatched expression; callers only
        /// read or cast it.
        /// </summary>
        private static readonly object[] Empty = new object[0];
    }
}
