/*
 * Shows a corpse pit's stored corpses in an inspect tab where they can be removed, without a
 * discard message. Each time the container getter runs, it refills one reused list from the
 * selected pit's held things. With no pit selected, it returns an empty list.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;

namespace CorpsePit
{
    public class ITab_CorpsePit_Contents : ITab_ContentsBase
    {
        private readonly List<Thing> listInt;

        public override bool UseDiscardMessage => false;

        public override IList<Thing> container
        {
            get
            {
                Building_CorpsePit pit = base.SelThing as Building_CorpsePit;
                listInt.Clear();
                if (pit != null)
                {
                    foreach (Thing t in pit.GetDirectlyHeldThings())
                    {
                        // Things held by the pit that are not corpses are left out of the tab.
                        if (t is Corpse)
                        {
                            listInt.Add(t);
                        }
                    }
                }
                return listInt;
            }
        }

        public ITab_CorpsePit_Contents()
        {
            listInt = new List<Thing>();
            labelKey = "TabCorpsePitContents";
            containedItemsKey = "ContainedCorpses";
            canRemoveThings = true;
        }
    }
}
