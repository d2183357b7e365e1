/*
 * A plain holder that pairs a question's identity, type and data with its scoring setup. Data and
 * CorrectAnswer are separate lists, and nothing here keeps their lengths in step.
 */
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    public class ScoredQuestion
    {
        public string Name { get; set; }
        public System.Guid Id { get; set; }
        public string Type { get; set; }
        public List<string> Data { get; set; }
        public List<bool> CorrectAnswer { get; set; }
        public int RequiredCorrect { get; set; }
        public string ScoreOperator { get; set; }
        public int ConfiguredScore { get; set; }
        public int SectionIndex { get; set; }
        public string ScoreValue { get; set; }
    }
}
