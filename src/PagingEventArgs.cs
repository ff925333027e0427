/*
 * Carries paging status, a cancel flag, the current item and an item list for the Paging event.
 */
using System;
using System.Collections.Generic;

namespace GalriTix
{
    public class PagingEventArgs : EventArgs
    {
        public PagingStatus PagingStatus { get; set; }
        public bool IsCanceled { get; set; }
        public Itemref Itemref { get; set; }
        public List<Itemref> ItemrefList { get; set; }
    }
}
