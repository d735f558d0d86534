/*
 * Extension method that runs an action on each element of any sequence, enumerating it immediately
 * in order.
 */
using System;
using System.Collections.Generic;

public static class LinqExtension
{
	public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
   {
		foreach (var value in source)
			action(value);
	}
}
