/*
 * Assigns tie-aware ranks in place to a list already in ranking order, writing each rank into the
 * property that the key selector expression names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace FenraTor.DAL.Extensions
{
	public static class CollectionExtensions
	{
		//Rank items
		public static IList<TSource> RankItems<TSource, TKey>(this IList<TSource> source, Func<TSource, TSource, bool> hasChanged, Expression<Func<TSource, TKey>> keySelector)
		{
			var rank = 0;
			TSource last = default(TSource);
			for (var i = 0; i < source.Count(); i++)
			{
				var item = source[i];
				if (last == null)
				{
					rank = i + 1;
				}
				else if (hasChanged(last, item))
				{
					// Rank jumps to the 1-based position, so tied items share a rank and the next
					// rank skips ahead: for values 10, 10, 8, with only the last comparison
					// changed, the ranks are 1, 1, 3.
					rank = i + 1;
				}

				last = item;
				
				var memberExpression = keySelector.Body as MemberExpression;
				if (memberExpression != null)
				{
					var property = memberExpression.Member as PropertyInfo;
					if (property != null)
						property.SetValue(item, rank);
				}
			}
			return source;
		}

	}
}
