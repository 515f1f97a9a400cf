/*
 * One page of a list, with its page number and total page count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MBFHI.Models.ViewModels
{
    /// <summary>
    /// One page of a list, with the name of the action that made it.
    /// </summary>
    public class PaginatedList<T> : List<T>
    {
        public int PageIndex { get; }
        public int TotalPages { get; }
        public string Action { get; }

        public PaginatedList(List<T> items, int count, string action, int pageIndex, int pageSize)
        {
            PageIndex = pageIndex;
            // Rounds up: 9 items at 8 per page give ceil(1.125) = 2 pages, and zero items give 0.
            TotalPages = (int)Math.Ceiling(count / (double)pageSize);
            Action = action;
            AddRange(items);
        }

        public static PaginatedList<T> CreateAsync(List<T> source, string action, int pageIndex, int pageSize)
        {
            // Pages are 1-based: page 2 at size 8 skips 8 items and takes up to 8. A page past the
            // end yields an empty list.
            var items = source.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList();
            return new PaginatedList<T>(items, source.Count, action, pageIndex, pageSize);
        }
    }
}
