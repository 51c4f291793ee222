/*
 * Turns a configured tracker type into a concrete tracker, which is created through the container
 * and initialized before it is returned.
 */
using SytaRen.EyeTracking;
using SytaRen.EyeTracking.Tobii;
using UnityEngine;
using Zenject;

namespace SytaRen.DI.Factories
{
    public class EyeTrackerFactory : PlaceholderFactory<EyeTrackerType, IEyeTracker>
    {
        public class Custom : IFactory<EyeTrackerType, IEyeTracker>
        {
            [Inject] public DiContainer Container { private get; set; }

            public IEyeTracker Create(EyeTrackerType type)
            {
                // This stays null when the type matches no case. The caller then receives null
                // with only a warning logged.
                IEyeTracker eyeTracker = null;
                switch (type)
                {
                    case EyeTrackerType.Tobii:
                        eyeTracker = Container.Instantiate<TobiiEyeTracker>();
                        break;
                    case EyeTrackerType.TobiiStreamEngine:
                        eyeTracker = Container.Instantiate<TobiiStreamEngine>();
                        break;
                    case EyeTrackerType.NoEyeTracker:
                        eyeTracker = Container.Instantiate<NoEyeTracker>();
                        break;
                    default:
                        Debug.LogWarningFormat("Unsupported type of Tracker defined in config.");
                        break;
                }

                // Trackers created with Container.Instantiate are not initialized by the kernel,
                // so Initialize runs here when the tracker implements IInitializable. The
                // null-conditional call also covers the null case.
                var initEyeTracker = eyeTracker as IInitializable;
                initEyeTracker?.Initialize();
                return eyeTracker;
            }
        }
    }
}
