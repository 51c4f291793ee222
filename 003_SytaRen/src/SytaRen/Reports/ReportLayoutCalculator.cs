/*
 * Computes rectangles for the elements of one component type in UI units, with y growing downward
 * from the component top and x bounded by the given width. The constructor sorts base names so
 * that an element comes after the element it is relative to. Rectangles are computed lazily on
 * first request and can refer only to bounds already recorded, so callers must fetch them in that
 * sorted order. Numbered names such as Text2 are extra instances of Text, each stacked below the
 * nearest earlier recorded instance. Heights reported through SetActualHeight replace computed
 * ones and shift everything laid out afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.Extensions;
using UnityEngine;

namespace SytaRen.Reports
{
    public class ReportLayoutCalculator
    {
        private ComponentType compType;
        private float width;
        /// <summary>
        /// Base element names in dependency order, filled by the constructor.
        /// </summary>
        private List<string> sortedElements = new List<string>();
        /// <summary>
        /// Laid-out rectangles keyed by full name, including instance numbers; GetCurrentHeight and
        /// GetPE read it, so their results depend on what has been laid out so far.
        /// </summary>
        private Dictionary<string, Rect> layouted = new Dictionary<string, Rect>();

        /// <summary>
        /// When set, vertical anchors are mirrored (y becomes 1 - y) before use; pivots are not
        /// mirrored.
        /// </summary>
        private bool inversePivot = false;

        public ReportLayoutCalculator(ComponentType cType, float maxWidth)
        {
            this.width = maxWidth;
            this.compType = cType;

            OrderByDependencies();
        }

        public void SetInverseDirection(bool isInverse)
        {
            inversePivot = isInverse;
        }

        public List<string> GetOrderedElements()
        {
            return sortedElements;
        }

        /// <summary>
        /// Return those of provided actual names that are needed by this calculator, ordered the same as usual.
        /// </summary>
        public List<string> GetOrderedElements(IEnumerable<string> actualNames)
        {
            // Sorts by the position of the base name in the dependency order, then by instance
            // number with the unnumbered instance first. With order Title, Text, the input Text2,
            // Title, Text gives Title, Text, Text2. Unknown base names get index -1 and sort
            // first.
            return actualNames
                .Select(n => DRASATORUtils.SeparateNumber(n))
                .OrderBy(t => sortedElements.IndexOf(t.Item1))
                .ThenBy(t => t.Item2 == null ? -1 : t.Item2)
                .Select(t => t.Item1 + (t.Item2 == null ? "" : t.Item2.Value.ToString())).ToList();
        }

        /// <summary>
        /// Returns bounds layouted for the specified element name.
        /// </summary>
        public Rect GetBoundsForElement(string name)
        {
            // Each name is laid out once; later calls return the stored rectangle even if earlier
            // elements have changed height since.
            if (!layouted.ContainsKey(name))
            {
                LayoutElement(name);
            }


            return layouted[name];
        }

        /// <summary>
        /// Sets actual height of the desired element.
        /// </summary>
        /// <param name="name">Element name</param>
        /// <param name="height">New height</param>
        public void SetActualHeight(string name, float height)
        {
            // Only the height changes and yMin stays, so the element keeps its top and its bottom
            // edge moves. The dictionary indexer throws if name was never laid out.
            Rect r = layouted[name];
            r.height = height;
            layouted[name] = r;
            GetCurrentHeight();
        }

        public float GetCurrentHeight()
        {
            // The component height is the lowest bottom edge among all laid-out rectangles, or 0
            // before any.
            if (layouted.Count == 0)
            {
                return 0;
            }

            return layouted.Values.Max(r => r.yMax);
        }


        private Vector2 MaybeInverse(SytaRen.TransferModel.Basic.JsonVector2 vector)
        {
            return inversePivot ? new Vector2(vector.X, 1 - vector.Y) : vector.ToUnityVector();
        }

        /// <summary>
        /// Returns bounds layouted for the specified element type. If this type has more than one instance,
        /// returns bounds spanning (and surrounding) all of them (for the purpose of relative layouting).
        /// </summary>
        private Rect GetBounds(string name)
        {
            // Matching uses the base name, so Text and Text2 both collect every laid-out Text
            // instance. Instances spanning y 0-20 and 20-40 give one rectangle from 0 to 40.
            var splitted = DRASATORUtils.SeparateNumber(name);
            var instances = layouted.Keys.Where(k => IsKeyMatch(k, splitted.Item1));

            if (instances.Count() == 1)
                return layouted[instances.First()];

            //Else take them all and surround
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;

            foreach (var elem in instances.Select(k => layouted[k]))
            {
                minX = Mathf.Min(minX, elem.xMin);
                minY = Mathf.Min(minY, elem.yMin);
                maxX = Mathf.Max(maxX, elem.xMax);
                maxY = Mathf.Max(maxY, elem.yMax);
            }

            return Rect.MinMaxRect(minX, minY, maxX, maxY);
        }

        private bool IsKeyMatch(string key, string target)
        {
            // Text12 and Text both match Text, but TextBox does not, because the remainder must be
            // all digits.
            bool match = key.StartsWith(target);

            if (match)
            {
                string rest = key.Substring(target.Length);
                return rest.All(c => Char.IsDigit(c));
            }

            return false;
        }

        private void LayoutElement(string name)
        {
            // Three cases: anchored relative to another element, anchored within the current
            // component area, or unanchored and placed below everything laid out so far.
            var instance = GetPE(name);

            Rect layout;

            if (instance.AnchorMin != null && instance.AnchorMax != null)
            {
                Vector2 aMin = MaybeInverse(instance.AnchorMin);
                Vector2 aMax = MaybeInverse(instance.AnchorMax);

                if (instance.RelativeTo != null)
                {
                    //We relate to other element!
                    Rect relativeTo = GetBounds(instance.RelativeTo);

                    layout = new Rect();
                    //Anchoring horizontally
                    if (Mathf.Approximately(aMin.x, aMax.x))
                    {
                        // With equal horizontal anchors, x starts at that fraction of the
                        // reference width plus OffsetMin.X. The width is Size.X when positive;
                        // otherwise the element stretches to the calculator width minus
                        // OffsetMax.X.
                        layout.xMin = relativeTo.xMin + aMin.x * relativeTo.width + instance.OffsetMin.X;
                        if (instance.Size.X > 0)
                        {
                            layout.xMax = layout.xMin + instance.Size.X;
                        }
                        else
                        {
                            layout.width = width - layout.xMin - instance.OffsetMax.X;
                        }
                    }
                    else
                    {
                        //Corner on the right
                        layout.xMin = relativeTo.xMin + instance.OffsetMin.X + relativeTo.width * aMin.x;
                        layout.xMax = relativeTo.xMin + instance.OffsetMin.X + relativeTo.width * aMax.x - instance.OffsetMax.X;
                    }

                    //Anchoring vertically
                    if (Mathf.Approximately(aMin.y, aMax.y))
                    {
                        // Equal vertical anchors put the top at that fraction of the reference
                        // height. A stacked instance uses anchor y 1, so its top is the bottom
                        // edge of the previous instance, unless inversion turns 1 into 0.
                        layout.yMin = relativeTo.yMin + aMin.y * relativeTo.height + instance.OffsetMin.Y;
                        layout.yMax = layout.yMin + instance.Size.Y - instance.OffsetMax.Y;
                    }
                    else
                    {
                        //Corner on the right
                        layout.yMin = relativeTo.yMin + instance.OffsetMin.Y + relativeTo.height * aMin.y;
                        layout.yMax = relativeTo.yMin + instance.OffsetMin.Y + relativeTo.height * aMax.y - instance.OffsetMax.Y;
                    }
                }
                else
                {
                    //Use full bounds
                    Rect full = GetCurGlobalRect();

                    // Anchors are applied within the area spanning the full width and the current
                    // component height.
                    layout = full.RelativeInside(aMin, aMax);

                    // Equal anchors on an axis mean a fixed size on that axis, taken from Size.
                    if (Mathf.Approximately(aMin.x, aMax.x))
                    {
                        layout.width = instance.Size.X;
                    }

                    if (Mathf.Approximately(aMin.y, aMax.y))
                    {
                        layout.height = instance.Size.Y;
                    }

                    // OffsetMin moves the min corner and OffsetMax is subtracted from the max
                    // corner.
                    layout.min += instance.OffsetMin.ToUnityVector();
                    layout.max -= instance.OffsetMax.ToUnityVector();
                    
                }

                if (instance.Pivot != null)
                {
                    Vector2 pivot = instance.Pivot.ToUnityVector();
                    // The pivot shifts the centre by size times pivot: (0.5, 0) moves a 100-wide
                    // rectangle 50 to the right, and (0, 0) leaves it in place.
                    layout.center += Vector2.Scale(layout.size, pivot);
                }
            }
            else
            {
                //Not anchored to anything. Using the values simply.
                float chooseWidth = 0;
                // A zero Size.X fills the width between both offsets, so width 960 with offsets 20
                // and 20 gives 920.
                if (Mathf.Approximately(instance.Size.X, 0))
                {
                    chooseWidth = width - instance.OffsetMin.X - instance.OffsetMax.X;
                }
                else
                {
                    chooseWidth = instance.Size.X - instance.OffsetMax.X;
                }

                // Unanchored elements start at OffsetMin.X just below the current component
                // height, so they stack in the order they are laid out.
                layout = new Rect(instance.OffsetMin.X, GetCurrentHeight() + instance.OffsetMin.Y, chooseWidth,
                    instance.Size.Y);
            }

            layouted[name] = layout;
        }

        private Rect GetCurGlobalRect()
        {
            float x = 0;
            float y = 0;
            float width = this.width;
            float height = GetCurrentHeight();

            return Rect.MinMaxRect(x, y, width, height);
        }

        /// <summary>
        /// Returns the definition for a name. When an earlier instance with the same base is
        /// already laid out, it builds a new definition that hangs below that instance, with
        /// anchors (0,1)-(1,1) and the source size. Unnumbered names always resolve to their own
        /// definition. First throws for an unknown base name.
        /// </summary>
        private ComponentType.PlacedElement GetPE(string name)
        {
            var splitted = DRASATORUtils.SeparateNumber(name);
            var source = compType.Elements.First(e => e.Name == splitted.Item1);

            //If we are not a first instance, create a prefabricated instance
            if (!FirstInstance(splitted))
            {
                string prevInstance = PreviousInstance(splitted);

                var stackedInstance = new ComponentType.PlacedElement();
                stackedInstance.Name = name;
                stackedInstance.RelativeTo = prevInstance;
                stackedInstance.AnchorMin = new SytaRen.TransferModel.Basic.JsonVector2(0, 1);
                stackedInstance.AnchorMax = new SytaRen.TransferModel.Basic.JsonVector2(1, 1);
                stackedInstance.Size = source.Size;
                return stackedInstance;
            }

            return source;
        }

        private string PreviousInstance(Tuple<string, int?> splitted)
        {
            // An unnumbered name has no predecessor.
            if (splitted.Item2 == null)
                return null;

            // Searches downward for the nearest laid-out instance. For Text3 with Text and Text1
            // laid out, Text2 is missing and Text1 is returned; for Text1 with only Text laid out,
            // Text0 is missing and the unnumbered Text is returned.
            int index = splitted.Item2.Value - 1;
            string candidate = null;

            //Finding the largest smaller number so that key exists
            while (index >= 0 && !layouted.ContainsKey(candidate = splitted.Item1 + index)) { index--; }
            //Only if negative index or index == 0 then it is a first instance
            if (index < 0)
            {
                candidate = splitted.Item1;
            }

            // Null means even the unnumbered instance is not laid out yet, so the name counts as a
            // first instance.
            return layouted.ContainsKey(candidate) ? candidate : null;
        }

        private bool FirstInstance(Tuple<string, int?> splitted)
        {
            return PreviousInstance(splitted) == null;
        }


        /// <summary>
        /// True for elements without RelativeTo and for those whose reference is already in the
        /// sorted list.
        /// </summary>
        private bool IsDepAlreadyAdded(string name)
        {
            var source = GetPE(name);

            //No dependency, so there aren't any already added.
            return source.RelativeTo == null || sortedElements.Any(e => e == source.RelativeTo);
        }

        /// <summary>
        /// Picks the aggregate that the most remaining anchored elements refer to;
        /// OrderByDescending is stable, so ties go to the earliest in the list.
        /// </summary>
        private string MentionedMost(List<string> aggregates, List<string> anchored)
        {
            return aggregates.OrderByDescending(e => anchored.Count(a => GetPE(a).RelativeTo.Equals(e))).First();
        }

        /// <summary>
        /// Orders elements to ensure that dependencies are generated before their dependants.
        /// </summary>
        private void OrderByDependencies()
        {
            sortedElements.Clear();

            var global = new List<string>();
            var anchored = new List<string>();
            var aggregate = new List<string>();

            // Splits elements into unanchored (global), anchored relative to another element, and
            // anchored to the component area (aggregate).
            foreach (string elem in compType.Elements.Select(e => e.Name))
            {
                var pe = GetPE(elem);

                if (pe.AnchorMin != null && pe.AnchorMax != null)
                {
                    if (pe.RelativeTo != null)
                    {
                        anchored.Add(elem);
                    }
                    else
                    {
                        aggregate.Add(elem);
                    }
                }
                else
                {
                    global.Add(elem);
                }
            }

            //Global first
            sortedElements.AddRange(global);

            //Iterate until finished
            while (anchored.Count > 0 || aggregate.Count > 0)
            {
                // Each pass adds every anchored element whose reference is already sorted. Only a
                // pass that adds none lets one aggregate in, and anchored elements waiting on it
                // can follow in the next pass.
                bool progress = false;
                //Look for non aggregates
                foreach (string elem in anchored.ToArray())
                {
                    //Look if dependencies are satisfied
                    if (IsDepAlreadyAdded(elem))
                    {
                        sortedElements.Add(elem);
                        anchored.Remove(elem);
                        progress = true;
                    }
                }

                //Found nothing, but still elements to add. Add aggregate
                //Choose the one mentioned most
                if (!progress && aggregate.Count > 0)
                {
                    string mentioned = MentionedMost(aggregate, anchored);
                    sortedElements.Add(mentioned);
                    aggregate.Remove(mentioned);
                }
            }
        }
    }
}
