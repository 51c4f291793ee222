/*
 * Sequences a calibration with timers only. It picks up to nine normalized target points and
 * visits them in shuffled order. For each point it tells the listener to move, waits
 * POINT_MOVE_TIME through the runner, starts sampling, and advances when the listener calls back.
 * When no points remain it clears IsCalibrating and reports the end and a null result, since it
 * computes no result itself.
 */
using System.Linq;
using System.Collections.Generic;
using SytaRen.Unity;
using SytaRen.Utilities;
using SytaRen.Utilities.Extensions;
using UnityEngine;

namespace SytaRen.EyeTracking
{
    public class ClientCalibrationController : ICalibrationController
    {
        private static readonly float POINT_MOVE_TIME = 1.0f;

        public bool IsCalibrating { get; private set; }

        private List<Vector2> calibrationPoints;
        /// <summary>
        /// Indexes into calibrationPoints still to visit, taken from the end of the list.
        /// </summary>
        private List<int> remainingPoints;

		private IUnityRunner runner;
        private ICalibrationListener listener;
        /// <summary>
        /// -1 while no point is current.
        /// </summary>
        private int currentPointIndex;
        
        public ClientCalibrationController(IUnityRunner runner)
        {
            this.runner = runner;
            calibrationPoints = new List<Vector2>();
            remainingPoints = new List<int>();
        }
        
		public bool StartCalibration(int numPoints, ICalibrationListener listener)
        {
            this.listener = listener;

            currentPointIndex = -1;

            GenerateCalibrationPoints(numPoints);
            IsCalibrating = true;
            
            listener.OnCalibrationStarted();
            ShowNextCalibrationPoint();

            // Returns false when the point list is empty, as for numPoints 0 with nothing queued,
            // because ShowNextCalibrationPoint then finishes at once.
            return IsCalibrating;
        }

		public void StopCalibration()
		{
			if( !IsCalibrating )
			{
				return;
			}

			// Emptying the queue makes the next ShowNextCalibrationPoint finish. A pending timer
			// then finds IsCalibrating false and does not start sampling.
			remainingPoints.Clear();
            CalibrationFinished();
		}
        
        public void RecalibratePoints(IEnumerable<Vector2> redoPoints)
        {
            IsCalibrating = true;
            
            // Queues the indexes of stored points approximately equal to any redo point, then
            // resumes the loop without calling OnCalibrationStarted.
            remainingPoints.AddRange(calibrationPoints.IndexesOf(p => redoPoints.Any(r => Mathf.Approximately(p.x, r.x) && Mathf.Approximately(p.y, r.y))));
            UnityDebug.LogVariables(string.Join(", ", redoPoints.ToArray()), string.Join(", ", remainingPoints.ToArray()));
            
            ShowNextCalibrationPoint();
        }
		
        private Vector2 GetCurrentPoint()
        {
            return calibrationPoints[currentPointIndex];
        }

		private void ShowNextCalibrationPoint()
        {
            if (remainingPoints.Count == 0)
            {
                currentPointIndex = -1;
                CalibrationFinished();
                return;
            }
            
            // Takes the last queued index; because the queue was shuffled, the points come in
            // random order.
            currentPointIndex = remainingPoints.RemoveLast();
            listener.OnCalibrationPointMoving(GetCurrentPoint(), POINT_MOVE_TIME);
            // Sampling starts only after the move time has passed.
            runner.RunInSeconds(StartSamplingPoint, POINT_MOVE_TIME);
        }

        private void StartSamplingPoint()
        {
            // Skipped when calibration was stopped during the move wait.
            if (IsCalibrating)
            {
                listener.OnCalibrationSampleStart(GetCurrentPoint(), currentPointIndex, StopSamplingPoint);
            }
        }

        /// <summary>
        /// Passed to the listener as its done callback, so the listener decides when each sample
        /// ends.
        /// </summary>
        private void StopSamplingPoint()
        {
            listener.OnCalibrationSampleEnd(currentPointIndex);
			ShowNextCalibrationPoint();
        }

        private void CalibrationFinished()
        {
            IsCalibrating = false;
            listener.OnCalibrationEnd();

			// NO CalibrationResult on ClientCalibrationController!
			listener.OnCalibrationResult(null);
        }
        
        private void GenerateCalibrationPoints(int points)
        {
            float minX = 0.1f;
            float minY = 0.1f;

            float middleX = 0.5f;

            float maxX = 0.9f;
            float maxY = 0.9f;

            List<Vector2> allCalibPoints = new List<Vector2>
            {
                new Vector2(minX, minY), // left
                new Vector2(maxX, maxY), // right

                new Vector2(minX, maxY), // upleft
                new Vector2(maxX, minY), // upright

                new Vector2(middleX, middleX), // center
                new Vector2(minX, middleX), // leftcenter
                new Vector2(middleX, maxY), // topcenter
                new Vector2(middleX, minY), // bottomcenter
                new Vector2(maxX, middleX), // rightcenter
            };

            // The first entries are the corners, so 5 points give the four corners plus the
            // center. Take caps the count at nine.
            calibrationPoints = allCalibPoints.Take(points).ToList();

            remainingPoints.AddRange(Enumerable.Range(0, calibrationPoints.Count));
            remainingPoints.Shuffle();
        }
    }
}
