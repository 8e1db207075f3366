/*
 * Pairs a wizard step's display text with its view-model type.
 */
using System;

namespace Melvitia.Setup.VM
{
    public class PageInfo
    {
        public string Info { set; get; }
        public Type VMType { set; get; }
    }
}
