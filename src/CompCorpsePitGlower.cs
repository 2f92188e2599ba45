/*
 * Makes the pit's glow follow its custom fire and, when the heat mod is loaded, turns that mod's
 * heat comp on the same building on and off with it. On spawn it uses reflection to cache the heat
 * comp and the members it needs. After that, fire start and stop signals flip shouldGlow. Both the
 * glower's lit check and the heat sync read that flag, and the heat sync runs after every signal
 * and once at spawn.
 */
using System;
using System.Reflection;
using RimWorld;
using Verse;

namespace CorpsePit
{
    public class CompCorpsePitGlower : CompGlower
    {
        /// <summary>
        /// Saved with the comp. After a load, however, PostSpawnSetup replaces it with the pit's
        /// own burning state.
        /// </summary>
        private bool shouldGlow = false;
        /// <summary>
        /// These stay null when the heat mod is absent or a member is not found, and every later
        /// use checks for null first.
        /// </summary>
        private object proxyHeatComp = null;
        private MethodInfo setActiveMethod = null;
        private MethodInfo recalculateMethod = null;
        private object propsObject = null;
        private FieldInfo propsDisabledField = null;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
            
            // Chercher le comp ProxyHeat avec reflection
            FindProxyHeatComp();
            
            if (parent is Building_CorpsePit pit)
            {
                // On load, glow and heat resume with the pit's fire. A newly spawned pit always
                // starts unlit.
                if (respawningAfterLoad)
                {
                    shouldGlow = pit.IsCustomFireCurrentlyBurning;
                }
                else
                {
                    shouldGlow = false;
                }
                // Pushes the state to the heat comp at once, so a freshly built pit gives off no
                // heat before it is lit.
                UpdateProxyHeatState();
            }
        }
        
        private void FindProxyHeatComp()
        {
            try
            {
                if (!ModCompatibilityDebugger.IsProxyHeatModLoaded())
                {
                    return;
                }
                Type proxyHeatType = ModCompatibilityDebugger.GetProxyHeatCompType();
                if (proxyHeatType == null)
                {
                    return;
                }
                
                // Chercher le comp dans les comps de ce building
                foreach (var comp in parent.AllComps)
                {
                    // The runtime type must match exactly, so a comp that only derives from the
                    // heat comp type is not picked up. The first match wins.
                    if (comp.GetType() == proxyHeatType)
                    {
                        proxyHeatComp = comp;
                        break;
                    }
                }
                
                // Si trouvé, récupérer les méthodes et champs
                if (proxyHeatComp != null)
                {
                    // Looked up as a non-public instance method taking one bool. If no such method
                    // exists it stays null and only the other members are used.
                    setActiveMethod = proxyHeatType.GetMethod("SetActive", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(bool) }, null);
                    recalculateMethod = proxyHeatType.GetMethod("RecalculateAffectedCells", BindingFlags.Public | BindingFlags.Instance);
                    
                    // Récupérer la prop Props
                    PropertyInfo propsProperty = proxyHeatType.GetProperty("Props", BindingFlags.Public | BindingFlags.Instance);
                    if (propsProperty != null)
                    {
                        propsObject = propsProperty.GetValue(proxyHeatComp);
                        
                        // Récupérer le champ disabled
                        if (propsObject != null)
                        {
                            // The def's props object is shared by every pit of the def, so this
                            // comp gets its own copy before its disabled flag is switched.
                            propsObject = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(propsObject, null);
                            ((ThingComp)proxyHeatComp).props = (CompProperties)propsObject;
                            propsDisabledField = propsObject.GetType().GetField("disabled", BindingFlags.Public | BindingFlags.Instance);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[CorpsePit] Failed to find ProxyHeat comp: {ex.Message}");
            }
        }

        public override void ReceiveCompSignal(string signal)
        {
            base.ReceiveCompSignal(signal);
            // Any other signal leaves shouldGlow unchanged but still refreshes the light and heat
            // below.
            switch (signal)
            {
                case "CorpsePitFireStarted":
                    shouldGlow = true;
                    break;
                case "CorpsePitFireStopped":
                    shouldGlow = false;
                    break;
            }
            // UpdateLit re-reads ShouldBeLitNow. It is skipped when the building has no map, but
            // the heat sync still runs.
            if (parent?.Map is Map map)
            {
                UpdateLit(map);
            }
            UpdateProxyHeatState();
        }

        protected override bool ShouldBeLitNow => shouldGlow;
        
        private void UpdateProxyHeatState()
        {
            if (proxyHeatComp == null) return;
            
            try
            {
                // Désactiver/activer le comp ProxyHeat selon l'état du feu
                if (propsDisabledField != null && propsObject != null)
                {
                    propsDisabledField.SetValue(propsObject, !shouldGlow);
                    
                    if (setActiveMethod != null)
                    {
                        setActiveMethod.Invoke(proxyHeatComp, new object[] { shouldGlow });
                    }
                    
                    // Recalculer les cellules affectées
                    if (recalculateMethod != null)
                    {
                        recalculateMethod.Invoke(proxyHeatComp, null);
                    }
                }
                else if (setActiveMethod != null)
                {
                    // Utiliser SetActive directement si pas de champ disabled
                    setActiveMethod.Invoke(proxyHeatComp, new object[] { shouldGlow });
                    
                    if (recalculateMethod != null)
                    {
                        recalculateMethod.Invoke(proxyHeatComp, null);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"[CorpsePit] Failed to update ProxyHeat state: {ex.Message}");
            }
        }
        
        public override void PostExposeData()
        {
            base.PostExposeData();
            Scribe_Values.Look(ref shouldGlow, "shouldGlow", false, false);
        }
    }
}
