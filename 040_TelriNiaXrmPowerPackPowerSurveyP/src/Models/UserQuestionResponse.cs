/*
 * A plain record of one answer: the question's Guid and text, the user's response text, its type,
 * score and section index.
 */
namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    public class UserQuestionResponse
    {
        public System.Guid QuestionId { get; set; }
        public string QuestionText { get; set; }
        public string UserResponseText { get; set; }
        public string Type { get; set; }
        public int Score { get; set; }
        public int SectionIndex { get; set; }
    }
}
