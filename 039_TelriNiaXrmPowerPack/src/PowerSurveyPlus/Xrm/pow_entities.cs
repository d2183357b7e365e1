namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Xrm
{
    // Early-bound names of the survey entities CloudDBMigrationExtension reads: each entity's logical
    // name and the logical names of its attributes.

    public static class pow_answer
    {
        public const string EntityLogicalName = "pow_answer";

        public static class Fields
        {
            public const string CreatedOn = "createdon";
            public const string ModifiedOn = "modifiedon";
            public const string OptionOrder = "optionorder";
            public const string pow_Alignment = "pow_alignment";
            public const string pow_CorrectAnswer = "pow_correctanswer";
            public const string pow_Data = "pow_data";
            public const string pow_DefaultFlag = "pow_defaultflag";
            public const string pow_Display = "pow_display";
            public const string pow_NotApplicable = "pow_notapplicable";
            public const string pow_Question = "pow_question";
            public const string pow_answerId = "pow_answerid";
        }
    }

    public static class pow_expression
    {
        public const string EntityLogicalName = "pow_expression";

        public static class Fields
        {
            public const string CreatedOn = "createdon";
            public const string OptionOrder = "optionorder";
            public const string pow_ExpOperator = "pow_expoperator";
            public const string pow_Operator = "pow_operator";
            public const string pow_Page = "pow_page";
            public const string pow_Question = "pow_question";
            public const string pow_QuestionDataType = "pow_questiondatatype";
            public const string pow_Section = "pow_section";
            public const string pow_Tag = "pow_tag";
            public const string pow_Value = "pow_value";
            public const string pow_expressionId = "pow_expressionid";
        }
    }

    public static class pow_response
    {
        public const string EntityLogicalName = "pow_response";

        public static class Fields
        {
            public const string pow_QuestionAnswerDateTime = "pow_questionanswerdatetime";
            public const string pow_QuestionCommentMC = "pow_questioncommentmc";
            public const string pow_QuestionCommentPR = "pow_questioncommentpr";
            public const string pow_Score = "pow_score";
            public const string pow_ScoreAsStringWPct = "pow_scoreasstringwpct";
            public const string pow_ScoreAsStringWPctRespondent = "pow_scoreasstringwpctrespondent";
            public const string pow_TagGroup = "pow_taggroup";
            public const string pow_TagName = "pow_tagname";
            public const string pow_TagNameRespondent = "pow_tagnamerespondent";
        }
    }
}
