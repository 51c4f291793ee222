/*
 * Recomputes a calibration's score as the mean of its point accuracies, then maps that score onto
 * a 1–5 star rating in which lower scores earn more stars.
 */
using SytaRen.Utilities.Extensions;
using System.Linq;

namespace SytaRen.Extensions
{
    public static partial class TransferModelExtensions
    {
        public static void RecalculateScore(this TransferModel.Session.CalibrationResult calibration)
        {
            // A score of float.MaxValue falls into the last branch of GetStars and yields 1 star.
            calibration.Score = calibration.PointAccuracies.Select(p => p.Accuracy).AverageSafe(float.MaxValue);
            calibration.Stars = GetStars(calibration.Score);
        }


        /// <summary>
        /// @Note: Sync this with CalibrationResult.Score, comment there.
        /// </summary>
        private static int GetStars(float score)
        {
            // The thresholds step by 1. For example, 2.5 gives 4 stars and anything from 5 up
            // gives 1.
            if (score < 2)
            {
                return 5;
            }
            else if (score < 3)
            {
                return 4;
            }
            else if (score < 4)
            {
                return 3;
            }
            else if (score < 5)
            {
                return 2;
            }
            else return 1;
        }

    }
}
