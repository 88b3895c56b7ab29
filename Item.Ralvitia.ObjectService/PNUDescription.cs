/*
 * Plain data holder that pairs a ProfiBusPNU and sub-index with a display name, a value Type and a
 * read-only flag.
 */
using System;

namespace Item.Ralvitia.ObjectService
{
    public class PNUDescription
    {
        public ProfiBusPNU PNU;
        public int SubIndex;
        public string DisplayName;
        public Type Type;
        public bool IsReadOnly;
    }
}
