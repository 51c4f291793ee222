/*
 * Manages report layouts built from components held in a global data set plus per-user overrides.
 * GetDataContent creates a user's set on demand, copying component types from the global set.
 * GetFinalDataContent merges the two sets, with user values winning and hidden flags falling back
 * to the global ones. Components are added, moved and removed only in the global list, and
 * applying a template rebuilds that list and discards all user data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SytaRen.TransferModel.Basic;
using SytaRen.TransferModel.Report;
using SytaRen.TransferModel.User;
using SytaRen.Utilities.Extensions;
using SmartLocalization;

namespace SytaRen.Extensions
{
    public static partial class TransferModelExtensions
    {
        public static void SwapComponents(this Report report, int firstIndex, int secondIndex)
        {
            // Only the global list is reordered; user and merged data find components by id rather
            // than by position.
            report.GlobalData.Components.Swap(firstIndex, secondIndex);
        }

        public static Report.DataContent GetFinalDataContent(this Report report, long userId)
        {
            // Ids of zero or below are rejected, since GetDataContent would hand back the global
            // set for them.
            if (userId <= 0)
                throw new ArgumentNullException("The final username can not be null.");

            var userData = report.GetDataContent(userId);
            var finalData = new Report.DataContent();
            // The loop iterates over the global ids. Each GetWithId call here creates the
            // component in the user set and the final set if it is absent, so the stored user set
            // can grow.
            foreach (var id in report.GlobalData.GetIds())
            {
                var globalComp = report.GlobalData.GetWithId(id);
                var userComp = userData.GetWithId(id);
                var finalComp = finalData.GetWithId(id);


                // The user's hidden flag wins, and null falls back to the global flag. A hidden
                // component keeps only its type and gets no element entries.
                finalComp.Hidden = userComp.Hidden;
                if (finalComp.Hidden == null)
                    finalComp.Hidden = globalComp.Hidden;
                finalComp.ComponentType = globalComp.ComponentType;
                if (finalComp.Hidden == true)
                    continue;

                var allElements = globalComp.GetMentionedElements().Union(userComp.GetMentionedElements());
                foreach (var element in allElements)
                {
                    // An element is hidden if the user's value says so; without one, the global
                    // value decides, and without either it is not hidden.
                    var hidden = userComp.ElementHidden.TryGetWithDefault(element, globalComp.ElementHidden.TryGetWithDefault(element, false));
                    finalComp.ElementHidden[element] = hidden;
                    if (!hidden)
                    {
                        // Non-null user data overrides. Otherwise global data is used if present;
                        // failing that, the element gets no data entry.
                        if (userComp.ElementData.TryGetWithDefault(element) != null)
                        {
                            finalComp.ElementData[element] = userComp.ElementData[element];
                        }
                        else if (globalComp.ElementData.ContainsKey(element))
                        {
                            finalComp.ElementData[element] = globalComp.ElementData[element];
                        }
                    }
                    else
                    {
                        finalComp.ElementData[element] = null;
                    }
                }
            }

            return finalData;
        }

        public static IEnumerable<int> GetIds(this Report.DataContent content)
        {
            return content.Components.Select(c => c.Id);
        }

        public static Report.DataContent GetDataContent(this Report report, long userId)
        {
            // Positive ids get per-user data. Any other id returns the global set itself, so edits
            // made through it change the global data.
            if (userId > 0)
            {
                if (!report.UserData.ContainsKey(userId))
                {
                    report.UserData[userId] = new Report.DataContent();
                    // Init missing ComponentTypes for the user
                    for (int i = 0; i < report.GlobalData.Count; i++)
                    {
                        // The new user set receives one component per global component with a
                        // matching type, so later merges find them.
                        int id = report.GlobalData.Components[i].Id;
                        report.UserData[userId].GetWithId(id).ComponentType = report.GlobalData.GetWithId(id).ComponentType;
                    }
                }

                return report.UserData[userId];
            }

            return report.GlobalData;
        }


        /// <summary>
        /// Adds another component of the given typeId to the given global list, inserted just after index.
        /// Returns the new ComponentData with its fields already initialized with null.
        /// </summary>
        public static Report.ComponentData AddComponentAfter(this Report report, int index, ReportComponentType typeId)
        {
            return report.AddGlobalComponent(index + 1, typeId);
        }

        private static Report.ComponentData AddGlobalComponent(this Report report, int index, ReportComponentType typeId)
        {
            // GetWithId appends a component when the id is not yet present; it is then removed and
            // reinserted at index. For example, with three components and index 1, the new one
            // ends up second.
            var comp = report.GlobalData.GetWithId(report.GetNewComponentId());
            report.GlobalData.Components.Remove(comp);             // move component to the newly added index
            report.GlobalData.Components.Insert(index, comp);

            comp.ComponentType = typeId;
            comp.Hidden = false;
            return comp;
        }

        /// <summary>
        /// Removes the component tied to index from the report's global data, so that the remaining components shift and occupy the given index.
        /// </summary>
        public static void RemoveComponent(this Report report, int index)
        {
            // Only the global list changes; user sets keep their entries for the removed id.
            report.GlobalData.Components.RemoveAt(index);
        }

        public static void ReflectTemplateSelection(this Report report, ReportTemplate template)
        {
            // First, clear the global data
            report.GlobalData = new Report.DataContent();
            // Add all of the template's components to the global data
            for (int i = 0; i < template.Components.Count; i++)
            {
                // Each template type is inserted at its own position i, so the global order
                // follows the template.
                var type = template.Components[i];
                report.AddGlobalComponent(i, type);
            }
            // Finally, clear any user data that has already been set
            report.UserData.Clear();
        }

        public static string GetTemplateTitle(this ReportInfo reportInfo, IEnumerable<ReportTemplate> templates)
        {
            // No template with a matching id gives null.
            var template = templates.FirstOrDefault(t => t.Id == reportInfo.ReportTemplateId);
            if (template != null)
            {
                return template.GetLocalizedTitle();
            }
            return null;
        }

        public static string GetLocalizedTitle(this ReportTemplate template)
        {
            // A title key is looked up in the localization; without one, the stored plain title is
            // returned.
            if (!string.IsNullOrEmpty(template.TitleKey))
            {
                return LanguageManager.Instance.GetTextValue(template.TitleKey);
            }
            return template.Title;
        }

        #region Component normalization

        public static Report.ComponentData GetWithId(this Report.DataContent content, int id, bool create = true)
        {
            // With create set to false, a missing id returns null.
            var comp = content.Components.FirstOrDefault(c => c.Id == id);
            if (comp == null && create)
            {
                comp = new Report.ComponentData();
                comp.Id = id;
                content.Components.Add(comp);
            }

            return comp;
        }

        public static void ClearData(this Report.DataContent content)
        {
            // Element values and element hidden flags are cleared, but the components, their types
            // and their own hidden state stay.
            foreach (var data in content.Components)
            {
                data.ElementData.Clear();
                data.ElementHidden.Clear();
            }
        }

        public static IEnumerable<string> GetMentionedElements(this Report.ComponentData comp)
        {
            // The keys of both maps are combined so that each element is named once.
            return comp.ElementData.Keys.Union(comp.ElementHidden.Keys);
        }
        #endregion
    }
}
