/*
 * Lists a type, then its base classes up to object, and after all of them every interface it
 * implements.
 */
using System;
using System.Collections.Generic;

namespace Quanotra
{
	public static class TypeExtensions
	{
		public static IEnumerable<Type> SelfAndAncestors(this Type self)
		{
			for (var type = self; type != null; type = type.BaseType)
			{
				yield return type;
			}
			foreach (var interfaceType in self.GetInterfaces ())
			{
				yield return interfaceType;
			}
		}
	}
}
