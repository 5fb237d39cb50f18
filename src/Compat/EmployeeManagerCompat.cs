/*
 * Adds our machines to another mod's assembly, found among the already loaded assemblies by name.
 * Patch reads that assembly's types, Kind fields and lookup methods by reflection into static
 * fields, and reads its role values and colours. It then scans every method's IL for a Kind load
 * followed directly by a lookup call and patches each matching method with Transpiler. The
 * rewritten sites call FixLabel, FixRole or FixColor, which use Machine and ItemId to map the
 * object to one of our machine types and otherwise keep the original answer. These fields are read
 * when the patched code runs, so Patch must fill them before any patch is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using MelonLoader;
using OpioidMod.Machines;
using Il2CppScheduleOne.EntityFramework;
using Il2CppScheduleOne.Management;
using UnityEngine;

namespace OpioidMod.Compat
{
    /// <summary>
    /// Teaches the Employee Manager mod about our machines.
    ///
    /// Employee Manager is not one of ours and we don't bring it in: where it isn't installed, nothing here
    /// does anything.
    ///
    /// Where it is installed, we find the spots in its code that load an object's Kind and pass it to its
    /// label, job or colour lookup. Those spots are matched by the metadata tokens of the field and the
    /// method. Each spot is changed so that, for one of our machines, the machine's name, the job that runs
    /// it and that job's colour are used instead. Its list check (Edits.AcceptsInList) is prefixed so that
    /// botanists and handlers can be assigned to the machines.
    ///
    /// Whatever can't be found is reported at start-up and left as it was.
    /// </summary>
    public static class EmployeeManagerCompat
    {
        /// <summary>
        /// Compared case-insensitively against each loaded assembly's simple name.
        /// </summary>
        private const string AssemblyName = "EmployeeManager";

        /// <summary>
        /// Members declared on the type itself, of any visibility, static or instance; inherited
        /// members are left out.
        /// </summary>
        private const BindingFlags DeclaredMembers = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static
            | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags StaticMembers = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // What we've worked out from Employee Manager's types, found once per Apply.
        private static MethodInfo kindLabel, roleFor, kindColor;
        /// <summary>
        /// Each Kind field whose load is looked for at call sites, at most one per owner type; when
        /// empty, nothing can be matched.
        /// </summary>
        private static readonly List<FieldInfo> kindFields = new List<FieldInfo>();
        private static FieldInfo objItem, objPlanUnit, unitItemId, catalogId;
        private static Type objType, unitType, catalogType;
        /// <summary>
        /// Role values FixRole returns; they keep these defaults when there is no role lookup for
        /// ReadRoles to read them from.
        /// </summary>
        private static int roleBotanist = 0, roleChemist = 1, roleHandler = 2;
        private static Color? colBotanist, colChemist, colHandler;
        /// <summary>
        /// Count of rewritten call sites, added to by Transpiler as each method is patched and
        /// reported in the start-up message.
        /// </summary>
        private static int sites;
        /// <summary>
        /// Makes Machine log a failed lookup only the first time.
        /// </summary>
        private static bool lookupWarned;

        // Which machine an Employee Manager object stands for, cached per object and dropped along with it.
        private sealed class Answer
        {
            /// <summary>
            /// Null when the object was checked and isn't one of our machines, so that answer is
            /// cached too.
            /// </summary>
            public MachineType Type;
        }

        /// <summary>
        /// Keyed by object reference, and entries don't keep their objects alive, so cached answers
        /// go away as the objects are collected.
        /// </summary>
        private static readonly ConditionalWeakTable<object, Answer> answers =
            new ConditionalWeakTable<object, Answer>();

        internal static void Apply(HarmonyLib.Harmony harmony)
        {
            // Only assemblies already loaded are searched, so this must run after the other mod
            // has loaded; if it isn't found, nothing is patched.
            var em = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, AssemblyName, StringComparison.OrdinalIgnoreCase));
            if (em == null)
                return;
            string version = em.GetName().Version?.ToString() ?? "?";
            // Any exception from reflection or patching becomes one warning, so start-up carries
            // on.
            try
            {
                Patch(em, harmony, version);
            }
            catch (Exception e)
            {
                Log.Warning("Employee Manager " + version + ": couldn't teach it our machines, so its app shows them as " +
                    "chemistry stations. " + e.Message);
            }
        }

        private static void Patch(Assembly em, HarmonyLib.Harmony harmony, string version)
        {
            var kind = em.GetType("EmployeeManager.Kind");
            var snapshot = em.GetType("EmployeeManager.Snapshot");
            var staff = em.GetType("EmployeeManager.StaffScreen");
            objType = em.GetType("EmployeeManager.ObjInfo");
            unitType = em.GetType("EmployeeManager.PUnit");
            catalogType = em.GetType("EmployeeManager.CatalogItem");

            // Kind, Snapshot and ObjInfo are required; the staff screen, unit and catalog types
            // are optional, and their lookups or fields simply stay null.
            if (kind == null || snapshot == null || objType == null)
            {
                Log.Warning("Employee Manager " + version + ": its layout changed (no Kind/Snapshot/ObjInfo), so " +
                    "its app shows our machines as chemistry stations.");
                return;
            }

            kindLabel = KindMethod(snapshot, "KindLabel", kind, typeof(string));
            roleFor = KindMethod(snapshot, "RoleFor", kind, null);
            kindColor = staff != null ? KindMethod(staff, "KindColor", kind, typeof(Color)) : null;
            foreach (var owner in new[] { objType, unitType, catalogType })
            {
                // A Kind field only counts if it is declared on the owner itself and typed as the
                // Kind enum, so a same-named field of another type is never matched.
                var field = owner?.GetField("Kind", DeclaredMembers);
                if (field != null && field.FieldType == kind)
                    kindFields.Add(field);
            }
            objItem = objType.GetField("Item", DeclaredMembers);
            // Item is only used if it can hold a BuildableItem, since ItemId casts its value to
            // one.
            if (objItem != null && !typeof(BuildableItem).IsAssignableFrom(objItem.FieldType))
                objItem = null;
            objPlanUnit = objType.GetField("PlanUnit", DeclaredMembers);
            unitItemId = unitType?.GetField("ItemId", DeclaredMembers);
            catalogId = catalogType?.GetField("Id", DeclaredMembers);

            // The role values come from the enum that the role lookup returns.
            ReadRoles(em, roleFor?.ReturnType);
            ReadColours(em);

            var missing = new List<string>();
            if (kindLabel == null) missing.Add("labels");
            if (roleFor == null) missing.Add("jobs");
            if (kindColor == null) missing.Add("colours");

            // Without a Kind field there is nothing to match, and without Item or PlanUnit an
            // ObjInfo's item ID can't be read, so nothing is patched and the lookups found above
            // go unused.
            if (kindFields.Count == 0 || (objItem == null && objPlanUnit == null))
            {
                Log.Warning("Employee Manager " + version + ": can't tell its objects apart any more, so its app " +
                    "shows our machines as chemistry stations.");
                return;
            }

            // --- the call sites: an ldfld of one of the Kind fields directly followed by a call to the label,
            // job or colour lookup. Found as a byte pattern in each method's IL (the ldfld's token followed by
            // the call's), then rewritten by the transpiler.
            var patterns = new List<byte[]>();
            // One pattern for each pair of Kind field and found lookup: three fields and three
            // lookups give nine patterns.
            foreach (var field in kindFields)
            {
                foreach (var method in new[] { kindLabel, roleFor, kindColor })
                    if (method != null)
                        patterns.Add(Pattern(field.MetadataToken, method.MetadataToken));
            }
            // Harmony runs this transpiler on each method at the moment it is patched, which is
            // how sites is already counted when the summary is logged.
            var transpiler = new HarmonyMethod(typeof(EmployeeManagerCompat).GetMethod("Transpiler",
                BindingFlags.NonPublic | BindingFlags.Static));
            int applied = 0;
            // Each patched method counts once in applied, however many sites it holds.
            foreach (var type in Types(em))
            {
                // Open generic types and methods, and abstract methods, are skipped because they
                // have no single body to patch.
                if (type.ContainsGenericParameters)
                    continue;
                foreach (var m in type.GetMethods(DeclaredMembers))
                {
                    if (m.IsAbstract || m.ContainsGenericParameters || !Holds(m, patterns))
                        continue;
                    try
                    {
                        // A failure on one method is logged, and the scan goes on to the rest.
                        harmony.Patch(m, transpiler: transpiler);
                        applied++;
                    }
                    catch (Exception e)
                    {
                        Log.Warning("Employee Manager: couldn't patch " + type.Name + "." + m.Name + ": " + e.Message);
                    }
                }
            }

            // --- assignment: Edits.AcceptsInList is prefixed so that the list an employee's entry checks against
            // also offers our machines. Found by name and first parameter.
            var edits = em.GetType("EmployeeManager.Edits");
            // Matched by name and an ObjectListField first parameter rather than by full
            // signature; the first such method is used.
            var accepts = edits?.GetMethods(DeclaredMembers).FirstOrDefault(m => m.Name == "AcceptsInList" &&
                m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(ObjectListField));
            if (accepts != null)
            {
                harmony.Patch(accepts, prefix: new HarmonyMethod(typeof(EmployeeManagerCompat)
                    .GetMethod("BeforeAccepts", BindingFlags.NonPublic | BindingFlags.Static)));
            }
            else
                missing.Add("botanist/handler assignment");

            // Lookups that weren't found are named here, and their sites keep the original
            // answers.
            string lacking = missing.Count > 0 ? " Not found, left as chemistry stations: " + string.Join(", ", missing) + "." : "";
            Log.Msg("Employee Manager " + version + ": its app shows our machines by name, with the job that runs them (" + sites +
                " spots in " + applied + " methods)." + lacking);
        }

        /// <summary>
        /// Returns a static one-parameter method taking Kind, or null. When returns is given, the
        /// return type must match exactly. When it is null, the return type must be an int-backed
        /// enum, so that FixRole's int result fits on the stack in its place.
        /// </summary>
        private static MethodInfo KindMethod(Type owner, string name, Type kind, Type returns)
        {
            var method = owner.GetMethods(StaticMembers).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 1
                && x.GetParameters()[0].ParameterType == kind);
            if (method == null || (returns != null && method.ReturnType != returns))
                return null;
            if (returns == null && !(method.ReturnType.IsEnum && Enum.GetUnderlyingType(method.ReturnType) == typeof(int)))
                return null;
            return method;
        }

        /// <summary>
        /// Parses the role names into their int values. If any name is missing, Enum.Parse throws
        /// and roleFor is dropped, so job sites aren't rewritten and are reported as not found.
        /// </summary>
        private static void ReadRoles(Assembly em, Type role)
        {
            if (role == null)
                return;
            try
            {
                roleBotanist = (int)Enum.Parse(role, "Botanist");
                roleChemist = (int)Enum.Parse(role, "Chemist");
                roleHandler = (int)Enum.Parse(role, "Handler");
            }
            catch (Exception) { roleFor = null; }
        }

        /// <summary>
        /// Each role colour is read from a static Color field on the Ui type, with a fixed RGB
        /// value used when the type, field or value is absent.
        /// </summary>
        private static void ReadColours(Assembly em)
        {
            var ui = em.GetType("EmployeeManager.Ui");
            colBotanist = ColourField(ui, "Botanist") ?? Hex(62, 142, 72);
            colChemist = ColourField(ui, "Chemist") ?? Hex(230, 204, 58);
            colHandler = ColourField(ui, "Handler") ?? Hex(74, 132, 214);
        }

        private static Color? ColourField(Type ui, string name)
        {
            try
            {
                var value = ui?.GetField(name, StaticMembers)?.GetValue(null);
                // A field of another type yields null, so the fallback colour is used.
                return value is Color c ? c : (Color?)null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// When some types can't load, the ones that did are still scanned; the null entries in the
        /// exception's list are dropped.
        /// </summary>
        private static IEnumerable<Type> Types(Assembly em)
        {
            try { return em.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        /// <summary>
        /// Builds the 10 bytes of ldfld &lt;field&gt; directly followed by call &lt;method&gt;: one
        /// byte for each opcode and four for each token. BitConverter writes in the machine's byte
        /// order and IL tokens are little-endian, so on a little-endian machine a field token
        /// 0x04000012 becomes 7B 12 00 00 04.
        /// </summary>
        private static byte[] Pattern(int field, int method)
        {
            var bytes = new byte[10];
            bytes[0] = 0x7B; // ldfld
            BitConverter.GetBytes(field).CopyTo(bytes, 1);
            bytes[5] = 0x28; // call
            BitConverter.GetBytes(method).CopyTo(bytes, 6);
            return bytes;
        }

        /// <summary>
        /// A cheap byte search that chooses which methods to patch, returning true as soon as any
        /// pattern appears anywhere in the body. A match can fall inside another instruction's
        /// operand, so Transpiler checks again instruction by instruction, and such a method is
        /// patched without being changed.
        /// </summary>
        private static bool Holds(MethodInfo m, List<byte[]> patterns)
        {
            byte[] il;
            // A method with no body, or whose body can't be read, counts as not matching.
            try { il = m.GetMethodBody()?.GetILAsByteArray(); }
            catch (Exception) { return false; }
            if (il == null)
                return false;
            foreach (var pattern in patterns)
            {
                for (int i = 0; i + pattern.Length <= il.Length; i++)
                {
                    int j = 0;
                    while (j < pattern.Length && il[i + j] == pattern[j])
                        j++;
                    if (j == pattern.Length)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Compares members by token and module instead of by reference, so the same member counts
        /// as equal however its MemberInfo was obtained.
        /// </summary>
        private static bool Same(MemberInfo a, MemberInfo b) =>
            b != null && a.MetadataToken == b.MetadataToken && a.Module == b.Module;

        // --- the transpiler: ldfld Kind; call <lookup>  ->  dup; ldfld Kind; call <lookup>; call FixX(obj, answer) ---

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Copied into a list so that instructions can be inserted during the scan.
            var il = new List<CodeInstruction>(instructions);
            for (int i = 0; i + 1 < il.Count; i++)
            {
                if (il[i].opcode != OpCodes.Ldfld || !(il[i].operand is FieldInfo field)
                    || !kindFields.Any(f => Same(f, field)))
                {
                    continue;
                }
                var next = il[i + 1];
                if (next.opcode != OpCodes.Call || !(next.operand is MethodInfo method))
                    continue;

                // The lookup being called decides which Fix method is inserted; any other call is
                // left alone.
                string fix =
                    Same(method, kindLabel) ? "FixLabel"
                    : Same(method, roleFor) ? "FixRole"
                    : Same(method, kindColor) ? "FixColor"
                    : null;
                if (fix == null)
                    continue;

                // Labels and exception blocks move from the ldfld to the new dup, so branches and
                // try blocks that began at the ldfld now begin at the dup; left on the ldfld, a
                // jump there would skip the dup and unbalance the stack.
                var dup = new CodeInstruction(OpCodes.Dup);
                dup.labels.AddRange(il[i].labels);
                il[i].labels.Clear();
                dup.blocks.AddRange(il[i].blocks);
                il[i].blocks.Clear();
                il.Insert(i, dup);
                // the object stays on the stack below the lookup's answer; FixX takes both
                il.Insert(i + 3, new CodeInstruction(OpCodes.Call,
                    typeof(EmployeeManagerCompat).GetMethod(fix, BindingFlags.Public | BindingFlags.Static)));
                // After the inserts, i is the dup, i+1 the ldfld, i+2 the lookup call and i+3 the
                // Fix call, so adding 3 plus the loop's increment lands on the first original
                // instruction after the site. The stack goes obj, then obj obj, obj kind, obj
                // answer, and finally the fixed answer.
                i += 3;
                sites++;
            }
            return il;
        }

        // The three answers a call site might want replaced. For an object that isn't one of our machines,
        // Employee Manager's own answer is kept.

        public static string FixLabel(object obj, string label)
        {
            var type = Machine(obj);
            // A machine's Name replaces the label; anything else keeps the original label.
            return type != null ? type.Name : label;
        }

        public static int FixRole(object obj, int role)
        {
            var type = Machine(obj);
            // Maps the machine's operator to the role enum's int value; any operator other than
            // Botanist or Handler counts as Chemist.
            return type == null ? role : type.Operator switch
            {
                Operator.Botanist => roleBotanist,
                Operator.Handler => roleHandler,
                _ => roleChemist,
            };
        }

        public static Color FixColor(object obj, Color colour)
        {
            var type = Machine(obj);
            // If the role colour is null, the original colour is kept.
            return type == null ? colour : (type.Operator switch
            {
                Operator.Botanist => colBotanist,
                Operator.Handler => colHandler,
                _ => colChemist,
            }) ?? colour;
        }

        /// <summary>
        /// Results are cached per object only once an item ID has been read. A null ID or a failed
        /// read returns null without caching, so the next call tries again.
        /// </summary>
        private static MachineType Machine(object obj)
        {
            if (obj == null)
                return null;
            if (answers.TryGetValue(obj, out var cached))
                return cached.Type;
            string id;
            try { id = ItemId(obj); }
            catch (Exception e)
            {
                if (!lookupWarned)
                {
                    lookupWarned = true;
                    Log.Warning("Employee Manager: couldn't tell whether something is one of our machines: " + e.Message);
                }
                return null;
            }
            if (id == null)
                return null;
            // An ID that isn't one of ours caches null, so later calls for that object skip the
            // reflection.
            MachineType type = Machines.Machines.TryGetTypeById(id, out var found) ? found : null;
            answers.AddOrUpdate(obj, new Answer { Type = type });
            return type;
        }

        /// <summary>
        /// Matches exact runtime types only. An ObjInfo prefers its built item's definition ID and
        /// falls back to its plan unit's ItemId; PUnit and CatalogItem read their own ID fields,
        /// and any other object gives null.
        /// </summary>
        private static string ItemId(object obj)
        {
            var type = obj.GetType();
            if (type == objType)
            {
                var built = objItem?.GetValue(obj) as BuildableItem;
                if (built != null)
                    return built.ItemInstance?.Definition?.ID;
                var unit = objPlanUnit?.GetValue(obj);
                if (unit == null)
                    return null;
                return unitItemId?.GetValue(unit) as string;
            }
            if (type == unitType)
                return unitItemId?.GetValue(obj) as string;
            if (type == catalogType)
                return catalogId?.GetValue(obj) as string;
            return null;
        }

        // --- the botanist / handler assignment -------------------------------------------------------

        // Prefix on Edits.AcceptsInList: lets the list offer our machines before Employee Manager checks it.
        private static void BeforeAccepts(ObjectListField __0)
        {
            // Exceptions are caught here, so the prefix never stops the original method from
            // running.
            try { Operators.AllowMachines(__0); }
            catch (Exception e) { Operators.Once("em-allow", "Employee Manager: couldn't offer the machines to botanists and handlers: " + e.Message, true); }
        }

        /// <summary>
        /// Scales 0–255 channels to Unity's 0–1 range at full opacity, so 255 becomes 1 and 128
        /// becomes about 0.502.
        /// </summary>
        private static Color Hex(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f, 1f);
    }
}
