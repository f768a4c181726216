using System;
using System.Collections.Generic;
using SpaceMap.Interop;

namespace SpaceMap.Models
{
    /// <summary>
    ///   The native handles one survey finish produces, owned as a unit: the tree
    ///   and its survey, the baseline survey and the diff against it, the marks,
    ///   the guide, the protected set and the clearing. The scan's stats ride
    ///   along for the headline and the state.
    /// </summary>
    internal sealed class Outcome : IDisposable
    {
        public string Root = "";
        public string Label = "";
        public bool Folder;
        public nint Tree;
        public nint Survey;
        public SmSurveyRef Current;
        // The earlier surveys the baseline can be picked from.
        public List<SmSurveyRef> Earlier = new();
        public int Baseline = -1; // index into Earlier, -1 when none
        public nint Before;       // the baseline's survey
        public nint Diff;
        public nint Guide;
        public nint Marks;
        public nint Protect;
        public SmScanStats Stats;
        public int Units;
        public int Mode;
        public SmTreeArrays Arrays;
        public bool Partial;
        public long PartialFiles;
        public long Capacity = -1; // bytes on the volume, -1 when unknown
        public long FreeBytes = -1; // free on the volume when it was scanned
        public nint Clearing;

        public string LastClearNote = "";

        public bool AskedBaseline;

        public unsafe long BeforeAtMs
        {
            get
            {
                if (Before == 0) return 0;
                SmSurveyMeta m;
                if (Native.SurveyGetMeta(Before, &m) != 0) return 0;
                return m.ScannedAtUnixMs;
            }
        }

        public unsafe long BytesOf(int id)
        {
            // Out-of-range ids read as 0 bytes; Sm.SizeLogical selects logical size, any other
            // mode allocated size.
            if (id < 0 || id >= Arrays.Length) return 0;
            return Mode == Sm.SizeLogical ? Arrays.Logical[id] : Arrays.Allocated[id];
        }

        public unsafe bool IsDir(int id) => id >= 0 && id < Arrays.Length && (Arrays.Flags[id] & Sm.NodeDir) != 0;

        /// <summary>
        /// Id 0 is the root and has no parent, so it returns -1 like an invalid id.
        /// </summary>
        public unsafe int ParentOf(int id) => id > 0 && id < Arrays.Length ? Arrays.Parent[id] : -1;

        public unsafe string NameOf(int id) =>
            id == 0 ? Label : NativeStrings.FromUtf8(Native.TreeName(Tree, id));

        public unsafe string PathOf(int id)
        {
            return NativeStrings.Call((b, a) => Native.TreePath(Tree, id, (byte*)b, a));
        }

        public unsafe string RelativePathOf(int id)
        {
            return NativeStrings.Call((b, a) => Native.TreeRelativePath(Tree, id, (byte*)b, a));
        }

        /// <summary>Index of the earlier survey whose file name ends in name, or -1.</summary>
        public unsafe int IndexOfSurvey(string name)
        {
            for (int i = 0; i < Earlier.Count; i++)
            {
                var e = Earlier[i];
                if (NativeStrings.Fixed(e.File, 1024)
                        .EndsWith(name, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        ///   Installs the earlier survey at index as the comparison's past. Returns the
        ///   superseded (diff, before) handles on success: the caller keeps them until
        ///   nothing draws the old diff any more, then frees them. Null when the survey
        ///   cannot be loaded or compared.
        /// </summary>
        public unsafe (nint oldDiff, nint oldBefore)? CompareWith(int index)
        {
            if (index < 0 || index >= Earlier.Count) return null;
            var entry = Earlier[index];
            string file = NativeStrings.Fixed(entry.File, 1024);
            // The loaded survey is owned here until installed as Before, so the failure path below
            // frees it.
            var b = Native.SurveyLoad(file);
            if (b == 0)
            {
                Log.Error("cannot load survey " + file + ": " + NativeStrings.LastError());
                return null;
            }
            // The current fields change only after both load and compare succeed, so a failure
            // leaves the old comparison intact.
            var d = Native.DiffCompare(b, Survey, ScanSession.UnchangedBelow, Mode);
            if (d == 0)
            {
                Log.Error("cannot compare surveys: " + NativeStrings.LastError());
                Native.SurveyFree(b);
                return null;
            }
            // The superseded handles are returned rather than freed, since the map may still be
            // drawing the old diff.
            var old = (Diff, Before);
            Before = b;
            Diff = d;
            Baseline = index;
            return old;
        }

        /// <summary>
        ///   Chooses the baseline among the earlier surveys through the native
        ///   rule, with a fallback when no record qualifies; -1 when there are none.
        /// </summary>
        public int PickBaseline(int compareWith)
        {
            if (Earlier.Count == 0) return -1;
            var arr = Earlier.ToArray();
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            int idx;
            unsafe
            {
                fixed (SmSurveyRef* p = arr)
                {
                    idx = Native.PickBaseline(p, arr.Length, compareWith, now);
                }
            }
            // No record qualifies: the first survey, or on the 7-day path the first
            // one at least seven days old, else the last.
            if (idx == Sm.EUnimplemented)
            {
                idx = 0;
                if (compareWith == Sm.CompareOneWeekAgo)
                {
                    idx = Earlier.Count - 1;
                    for (int i = 0; i < Earlier.Count; i++)
                    {
                        if (now - Earlier[i].Meta.ScannedAtUnixMs >= 604_800_000L)
                        {
                            idx = i;
                            break;
                        }
                    }
                }
            }
            // Any other out-of-range answer falls back to the first survey.
            if (idx < 0 || idx >= Earlier.Count) return 0;
            return idx;
        }

        public void Dispose()
        {
            // Dependent handles are freed first and the tree last; every field is zeroed so a
            // second Dispose passes zeros.
            Native.ClearingFree(Clearing); Clearing = 0;
            Native.DiffFree(Diff);
            Native.SurveyFree(Before);
            Native.MarksFree(Marks);
            Native.GuideFree(Guide);
            Native.ProtectedFree(Protect);
            Native.SurveyFree(Survey);
            Native.TreeFree(Tree);
            Diff = Before = Marks = Guide = Protect = Survey = Tree = 0;
        }
    }
}
