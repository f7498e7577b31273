/*
 * Pairs a domain with the time it was added; an unset DateAdded is DateTime.MinValue.
 */
using System;

namespace Elsavex.Front.SDK.Model
{
    public class DomainListItem
    {
        public string Domain { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
