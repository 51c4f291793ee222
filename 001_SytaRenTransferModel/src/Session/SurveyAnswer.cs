/*
 * Holds one survey answer for JSON: session id, survey id, question text, an untyped answer and a
 * float time. With default Newtonsoft settings the untyped answer deserializes as a primitive or a
 * JSON token.
 */
using Newtonsoft.Json;

namespace SytaRen.TransferModel.Session
{
    public class SurveyAnswer
    {
        [JsonProperty(PropertyName = "session_id")]
        public long SessionId { get; set; }
        [JsonProperty(PropertyName = "id")]
        public long SurveyId { get; set; }
        [JsonProperty(PropertyName = "question")]
        public string Question { get; set; }
        [JsonProperty(PropertyName = "answer")]
        public object Answer { get; set; }
        [JsonProperty(PropertyName = "time_taken")]
        public float TimeTaken { get; set; }

        /// <summary>
        /// The empty constructor lets the serializer create the object before it sets the
        /// properties.
        /// </summary>
        public SurveyAnswer() { }

        public SurveyAnswer(long sessionId, long surveyId, string question, object answer, float time)
        {
            this.SessionId = sessionId;
            this.SurveyId = surveyId;
            this.Question = question;
            this.Answer = answer;
            // The time argument is stored as TimeTaken.
            this.TimeTaken = time;
        }
    }
}
