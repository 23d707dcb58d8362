using System.Collections.Generic;
using JetBrains.Annotations;
using Foundation.Annotations;

namespace Foundation.Networking.DomainName
{
    /// <summary>
    ///     Represents a DNS response.
    /// </summary>
    public sealed class DnsResponse
    {
        /// <summary>
        ///     Represents an empty DNS response.
        /// </summary>
        [PublicAPI]
        [NotNull]
        public static readonly DnsResponse Empty = new DnsResponse(new string[0], new DnsAnswer[0]);

        /// <summary>
        ///     Initializes a new instance of the <see cref="DnsResponse"/> class.
        /// </summary>
        /// <param name="answers">The DNS answers.</param>
        /// <param name="questions">The questions of the original DNS request.</param>
        public DnsResponse(
            [NotNull] IReadOnlyList<string> questions, [NotNull] IReadOnlyList<DnsAnswer> answers)
        {
            // Both lists are required, and null throws. They are stored as given, not copied.
            questions.NotNull(nameof(questions));
            answers.NotNull(nameof(answers));

            Answers = answers;
            Questions = questions;
        }

        /// <summary>
        ///     Gets the questions of the original DNS request.
        /// </summary>
        [NotNull]
        public IReadOnlyList<string> Questions { get; }

        /// <summary>
        ///     Gets the returned DNS answers.
        /// </summary>
        [NotNull]
        public IReadOnlyList<DnsAnswer> Answers { get; }
    }
}
