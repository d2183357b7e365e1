/*
 * Holds the outcome of a component-usage check: whether any component still exists, whether the
 * check succeeded, and an error text. ComponentValidator fills it by deserializing JSON, so the
 * public property names are the JSON keys it matches.
 */
namespace TelriNia.Xrm.Common.SolutionCleanup
{
    public class ComponentValidationResponse
    {
        private bool anyExist;

        private bool success;

        private string errorMessage;

        public ComponentValidationResponse()
        {
        }

        /// <summary>
        /// ComponentValidator.AnyExist returns this value; it stays false when the JSON has no such
        /// key.
        /// </summary>
        public bool AnyExist
        {
            get
            {
                return this.anyExist;
            }
            set
            {
                this.anyExist = value;
            }
        }

        public bool Success
        {
            get
            {
                return this.success;
            }
            set
            {
                this.success = value;
            }
        }

        public string ErrorMessage
        {
            get
            {
                return this.errorMessage;
            }
            set
            {
                this.errorMessage = value;
            }
        }
    }
}
