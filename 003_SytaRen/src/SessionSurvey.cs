/*
 * Describes a survey question by localization key, its answer style, and the icons and answer
 * values for that style. For Thumbs, index 1 maps to true and index 0 to false. For Smileys, the
 * index itself is the answer. GenerateSurvey knows only ids 1 and 2.
 */
using SytaRen.Utilities.Extensions;
using UnityEngine;

/*****************************************************/

public class SessionSurvey {

    public long Id { get; set; }
    public string QuestionKey { get; private set; }

    public AnswerType Answer { get; private set; }

    public enum AnswerType {
        Thumbs = 1,
        Smileys = 2
    }

    public SessionSurvey() { }

    public SessionSurvey(long id, string question, AnswerType answerType) {
        this.Id = id;
        this.QuestionKey = question;
        this.Answer = answerType;
    }

    public string GetAnswerIcon(object answer) {
        int ansIndex = AnswerObjectToIndex(answer);
        // Throws IndexOutOfRangeException if the converted index is outside the icon array, for
        // example 4 for Smileys.
        return GetAnswerIcons()[ansIndex];
    }

    public string[] GetAnswerIcons() {
        switch (Answer) {
            case AnswerType.Thumbs:
                return new string[] { "thumbs_down_large", "thumbs_up_large" };
            case AnswerType.Smileys:
                return new string[] { "Icon_Smiley_01", "Icon_Smiley_02", "Icon_Smiley_03", "Icon_Smiley_04" };
            default:
                break;
        }
        // Reached only for an Answer value outside the two enum members.
        return null;
    }

    public object AnswerIndexToObject(int index) {
        switch(Answer) {
            case AnswerType.Thumbs:
                // Round trip: index 1 gives true, and Convert.ToInt32(true) in AnswerObjectToIndex
                // gives 1 again, which selects "thumbs_up_large".
                return index == 1;
            case AnswerType.Smileys:
                return index;
        }
        return null;
    }

    public int AnswerObjectToIndex(object obj) {
        switch(Answer) {
            case AnswerType.Thumbs:
                return System.Convert.ToInt32(obj);
            case AnswerType.Smileys:
                // Smiley answers are a boxed int when made here and a boxed long when read from
                // JSON; both convert.
                return System.Convert.ToInt32(obj);
        }
        return -1;
    }

    public static SessionSurvey GenerateSurvey(long id) {
        switch(id) {
            case 1:
                // The object initializer can set QuestionKey and Answer despite their private
                // setters because it runs inside the class.
                return new SessionSurvey() { Id = id, QuestionKey = "booksurvey.questions1", Answer = AnswerType.Thumbs };
            case 2:
                return new SessionSurvey() { Id = id, QuestionKey = "booksurvey.questions2", Answer = AnswerType.Smileys };
        }

        // Any id other than 1 or 2 gives null.
        return null;
    }
}
