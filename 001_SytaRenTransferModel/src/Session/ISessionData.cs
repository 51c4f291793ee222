/*
 * Describes access to one recorded session's data. Several lookups take a float time, while the
 * events, scanpath, fixations and attentions are fetched whole. Attentions and misread word
 * indexes can also be changed through this interface.
 */
using SytaRen.TransferModel.Book;
using SytaRen.TransferModel.Utilities.Fixation;

using Newtonsoft.Json;

using System.Collections.Generic;

namespace SytaRen.TransferModel.Session
{
    public interface ISessionData
    {
        /// <summary>
        /// JsonIgnore keeps this length out of the serialized JSON output.
        /// </summary>
        [JsonIgnore]
        float LengthSeconds { get; }

        IEnumerable<SessionInfo> GetSessionInfos();

        float GetSessionTime(float time);

        SessionInfo GetInfo(float time);

        IEnumerable<SessionData.SessionEvent> GetEvents();

        IEnumerable<SessionData.ScanpathPoint> GetScanpath();

        IEnumerable<SessionData.ScanpathPoint> GetScanpathBetween(float startTime, float endTime);

        FixationCollection GetFixations();

        CalibrationResult GetCalibrationResult(float time);

        IEnumerable<SurveyAnswer> GetSurveyAnswers(float time);

        BookLayout GetBookLayout(float time);

        IEnumerable<Attention> GetAttentions();

        void AddAttention(Attention att);

        IEnumerable<int> GetMisread(float time);

        void SetMisread(float time, int wordIndex, bool isOn);
    }
}
