using System;

namespace Intuit.FenriVex.FactsEngine.Interfaces
{
    /// <summary>
    /// object represents the result of the Fact evaluation
    /// When a Fact is evaluated, the Fact engine creates an object of Fact value
    /// containins the Status and other information relative to the execution. 
    /// The Fact Source is free to override the status value, in case of any
    /// uncertainity or if the fact engine weren't able to evaluate the Fact for any
    /// reason.
    /// </summary>
    public enum FactValueStatus
    {
        /// <summary>
        /// Default value set on the status of the Fact value object
        /// </summary>
        Invalid = 0,
        /// <summary>
        /// Indicates that the Fact was evaluated successfully
        /// </summary>
        Succeeded,
        /// <summary>
        /// Indicates failure in Fact evaluation.
        /// </summary>
        Failed,
    }

    /// <summary>
    /// Encapsulates the information of a value of a specified Fact.
    /// Status property allows indicating any issues with the value of Fact.
    /// If present, StatusMessage property further allows for specifying additional information
    /// </summary>
    public class FactValue
    {
        /// <summary>
        /// The value of the Fact for a given company information if which is present in the factStore
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Gets or sets the status of the Fact
        /// </summary>
        public FactValueStatus Status { get; set; }

        /// <summary>
        /// The additional info displayed when the status is other than 'Success'
        /// </summary>
        public string StatusMessage { get; set; }

        /// <summary>
        /// Time stamp when the fact is created.
        /// </summary>
        public DateTime Time { get; private set; }

        /// <summary>
        /// The time for which the fact was evaluated.
        /// </summary>
        public TimeSpan EvaluationTime { get; private set; }

        /// <summary>
        /// Constructor that accepts the value of the Fact
        /// Status is set to success
        /// </summary>
        /// <param name="value">The value of the fact</param>
        public FactValue(string value) : this(value, FactValueStatus.Succeeded, string.Empty, TimeSpan.Zero)
        {
        }

        /// <summary>
        /// Status is Succeeded with an empty message; only the evaluation time is supplied.
        /// </summary>
        public FactValue(string value, TimeSpan evaluationTime) : this(value, FactValueStatus.Succeeded, string.Empty, evaluationTime)
        {
        }


        /// <summary>
        /// Constructor that accepts the status and statusMessage parameters
        /// If the status is not success, the client could provide sneaky clues about 
        /// what might have lead to failure in evaluating the given Fact.
        /// </summary>
        /// <param name="value">The value of the fact</param>
        /// <param name="status">Status of the Fact</param>
        /// <param name="statusMessage">Human readable string indicating the reason for failure to evaluate</param>
        public FactValue(string value, FactValueStatus status, string statusMessage)
            : this(value, status, statusMessage, TimeSpan.Zero)
        {
        }

        /// <summary>
        /// Constructor that accepts the status and statusMessage parameters
        /// If the status is not success, the client could provide sneaky clues about 
        /// what might have lead to failure in evaluating the given Fact.
        /// </summary>
        /// <param name="value">The value of the fact</param>
        /// <param name="status">Status of the Fact</param>
        /// <param name="statusMessage">Human readable string indicating the reason for failure to evaluate</param>
        /// <param name="evaluationTime">The time it took for the fact to be evaluated.</param>
        public FactValue(string value, FactValueStatus status, string statusMessage, TimeSpan evaluationTime)
        {
            // Value may be null. FactStore.PutFactsToCache passes it to
            // XmlWriter.WriteElementString.
            this.Value = value;
            this.Status = status;
            this.StatusMessage = statusMessage;

            // Local time when the object was built, not when evaluation started.
            this.Time = DateTime.Now;
            this.EvaluationTime = evaluationTime;
        }
    }
}
