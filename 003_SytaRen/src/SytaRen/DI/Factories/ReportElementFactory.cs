/*
 * Instantiates a report element prefab through the Zenject container, choosing it by the element
 * type's string form. It names the new object after the element and returns its ReportElementView.
 */
using UnityEngine;
using System.Linq;
using Zenject;
using SytaRen.Reports;
using SytaRen.TransferModel.Report;

namespace SytaRen.DI.Factories
{
    public class ReportElementFactory : PlaceholderFactory<ReportElementType, ReportElementView>
    {
        // custom implementation necessary since PlaceholderFactory only accepts Type for the placeholder
        public class Custom : IFactory<ReportElementType, ReportElementView>
        {
            [Inject]
            public DiContainer Container
            {
                private get;
                set;
            }

            public ReportElementView Create(ReportElementType element)
            {
                // There is no fallback here: if the prefab is missing, the container's exception
                // propagates.
                GameObject gObj = Container.InstantiatePrefabResource(GetPrefabName(element));
                gObj.name = $"ReportElement{element}";
                // Null when the prefab carries no ReportElementView.
                ReportElementView report = gObj.GetComponents<ReportElementView>().FirstOrDefault();

                return report;
            }

            /// <summary>
            /// An element whose ToString gives "Header" loads
            /// "Instantiate/Report/ReportElementHeader".
            /// </summary>
            private string GetPrefabName(ReportElementType element)
            {
                return string.Format("Instantiate/Report/ReportElement{0}", element.ToString());
            }
        }
    }

}//namespace
