/*
 * Reflection helpers that detect the optional heat mod and find its comp type without a
 * compile-time reference. IsProxyHeatModLoaded checks the mod list, and GetProxyHeatCompType
 * resolves the comp class by name. HasProxyHeatComp and the logging methods build on those two. No
 * result is cached, so every call repeats the lookups.
 */
using System;
using System.Linq;
using System.Reflection;
using Verse;

namespace CorpsePit
{
    public static class ModCompatibilityDebugger
    {
        /// <summary>
        /// Package identifier compared against the active mod list.
        /// </summary>
        private const string PROXY_HEAT_MOD_ID = "VanillaExpanded.Temperature";
        /// <summary>
        /// Fully qualified name of the heat mod's props class. It is used only when the comp class
        /// cannot be found directly.
        /// </summary>
        private const string PROXY_HEAT_COMP_PROPS_TYPE = "ProxyHeat.CompProperties_TemperatureSource";
        
        public static bool IsProxyHeatModLoaded()
        {
            // Either source reporting the mod as active counts as loaded.
            return ModsConfig.IsActive(PROXY_HEAT_MOD_ID) || 
                   ModLister.GetActiveModWithIdentifier(PROXY_HEAT_MOD_ID) != null;
        }
        
        public static Type GetProxyHeatCompType()
        {
            try
            {
                // Essayer directement le nom de classe
                Type compType = GenTypes.GetTypeInAnyAssembly("ProxyHeat.CompTemperatureSource");
                if (compType != null)
                {
                    return compType;
                }
                
                // Si on ne trouve pas directement, essayer d'extraire depuis compClass
                Type compPropsType = GenTypes.GetTypeInAnyAssembly(PROXY_HEAT_COMP_PROPS_TYPE);
                if (compPropsType != null)
                {
                    FieldInfo compClassField = compPropsType.GetField("compClass", BindingFlags.Public | BindingFlags.Instance);
                    if (compClassField != null)
                    {
                        // A throwaway props instance is created so the compClass its constructor
                        // assigns can be read. If that field is unset, the method returns null.
                        object tempInstance = Activator.CreateInstance(compPropsType);
                        return (Type)compClassField.GetValue(tempInstance);
                    }
                }
                
                return null;
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing parameterless constructor, logs a warning and is
                // treated as the type being absent.
                Log.Warning($"[CorpsePit] Failed to find ProxyHeat comp type: {ex.Message}");
                return null;
            }
        }

        public static bool HasProxyHeatComp(Thing thing)
        {
            // A null thing, def or comps list counts as having no heat comp.
            if (thing?.def?.comps == null)
                return false;

            Type proxyHeatType = GetProxyHeatCompType();
            if (proxyHeatType == null)
                return false;

            // Scans the def's comp property entries for one whose compClass is the type found
            // above.
            return thing.def.comps.Any(props => props.compClass == proxyHeatType);
        }

        public static void LogProxyHeatCompDetails(Thing thing)
        {
            if (thing?.def?.comps == null)
            {
                Log.Message($"[CorpsePit] ProxyHeat Debug: Thing {thing?.Label ?? "null"} has no comps");
                return;
            }

            Type proxyHeatType = GetProxyHeatCompType();
            if (proxyHeatType == null)
            {
                Log.Message($"[CorpsePit] ProxyHeat Debug: ProxyHeat comp type not found");
                return;
            }

            // Uses the same def-level search as HasProxyHeatComp, then logs each step, so the
            // report shows where the lookup stopped.
            var proxyHeatProps = thing.def.comps.FirstOrDefault(props => props.compClass == proxyHeatType);
            if (proxyHeatProps == null)
            {
                Log.Message($"[CorpsePit] ProxyHeat Debug: {thing.Label} does not have ProxyHeat comp");
                return;
            }

            Log.Message($"[CorpsePit] ProxyHeat Debug: Found ProxyHeat comp on {thing.Label}");
            
            // Essayer d'accéder aux propriétés via reflection
            try
            {
                // Each field is optional. One that is not found logs as blank instead of throwing,
                // because of the null-conditional reads below.
                FieldInfo radiusField = proxyHeatProps.GetType().GetField("radius", BindingFlags.Public | BindingFlags.Instance);
                FieldInfo tempOutcomeField = proxyHeatProps.GetType().GetField("tempOutcome", BindingFlags.Public | BindingFlags.Instance);
                FieldInfo maxTempField = proxyHeatProps.GetType().GetField("maxTemperature", BindingFlags.Public | BindingFlags.Instance);
                FieldInfo smeltRadiusField = proxyHeatProps.GetType().GetField("smeltSnowRadius", BindingFlags.Public | BindingFlags.Instance);
                
                object radius = radiusField?.GetValue(proxyHeatProps);
                object tempOutcome = tempOutcomeField?.GetValue(proxyHeatProps);
                object maxTemp = maxTempField?.GetValue(proxyHeatProps);
                object smeltRadius = smeltRadiusField?.GetValue(proxyHeatProps);
                
                // Values are printed through their default string conversion.
                Log.Message($"[CorpsePit] ProxyHeat Config - Radius: {radius}, TempOutcome: {tempOutcome}, MaxTemp: {maxTemp}, SmeltRadius: {smeltRadius}");
            }
            catch (Exception ex)
            {
                Log.Warning($"[CorpsePit] Failed to read ProxyHeat comp properties: {ex.Message}");
            }
        }

        /// <summary>
        /// Debug : affiche status complet de compatibilité
        /// </summary>
        public static void LogFullCompatibilityStatus(Thing thing = null)
        {
            Log.Message("=== [CorpsePit] Mod Compatibility Debug Report ===");
            
            bool proxyHeatLoaded = IsProxyHeatModLoaded();
            Log.Message($"[CorpsePit] ProxyHeat mod loaded: {proxyHeatLoaded}");
            
            if (proxyHeatLoaded)
            {
                // Looked up again here because IsProxyHeatModLoaded can be true through ModsConfig
                // alone while this returns null, in which case the info line is skipped.
                var proxyHeatMod = ModLister.GetActiveModWithIdentifier(PROXY_HEAT_MOD_ID);
                if (proxyHeatMod != null)
                {
                    Log.Message($"[CorpsePit] ProxyHeat mod info: {proxyHeatMod.Name} (ID: {proxyHeatMod.PackageId})");
                }
            }
            
            var compType = GetProxyHeatCompType();
            Log.Message($"[CorpsePit] ProxyHeat comp type available: {compType != null}");
            if (compType != null)
            {
                Log.Message($"[CorpsePit] ProxyHeat comp type: {compType.FullName}");
                Log.Message($"[CorpsePit] ProxyHeat assembly: {compType.Assembly.GetName().Name}");
            }
            
            if (thing != null)
            {
                bool hasComp = HasProxyHeatComp(thing);
                Log.Message($"[CorpsePit] {thing.Label} has ProxyHeat comp: {hasComp}");
                
                // Details are logged only after HasProxyHeatComp confirms the comp, so the detail
                // method's own "does not have" message is not reached from here.
                if (hasComp)
                {
                    LogProxyHeatCompDetails(thing);
                }
            }
            
            Log.Message("=== [CorpsePit] End Compatibility Debug Report ===");
        }

        // Méthodes publiques pour compatibilité
        public static bool IsProxyHeatCompatible()
        {
            // Requires both the mod and a resolvable comp type. An active mod whose classes cannot
            // be found still gives false.
            return IsProxyHeatModLoaded() && GetProxyHeatCompType() != null;
        }

        public static bool IsProxyHeatWorkingOn(Thing thing)
        {
            // Adds the per-thing comp check to the global compatibility check.
            return IsProxyHeatCompatible() && HasProxyHeatComp(thing);
        }
    }
}
