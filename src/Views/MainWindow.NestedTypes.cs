/*
 * Defines MainWindow's nested helper types: records for account subscription status, answer-model
 * picker options, effort choices and clarification button state, plus a disposable scope. The two
 * option records override ToString, so a control displaying them shows a readable name instead of
 * the record's default text. The scope keeps its owner window until disposal, then calls the owner
 * to resume saving external-page window positions.
 */
using Avalonia.Controls;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Generic;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
{
    private sealed record SubscriptionAccountStatus(bool? HasActiveSubscription, DateTime? EndDate, bool AutoRenewalEnabled)
    {
        /// <summary>
        /// Maps the indicator state to the positional flag, so only Active gives true, and converts
        /// the millisecond Unix StatusDate to local time. For example, 0 gives the Unix epoch shown
        /// in the local zone. Auto-renewal is always false here.
        /// </summary>
        public SubscriptionAccountStatus(AccountStatusIndicatorState State, long? StatusDate, string FormattedEndDate, bool TrialEligible, bool TrialActive, bool TrialEnded, int TrialDaysRemaining)
            : this(State == AccountStatusIndicatorState.Active, StatusDate is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime : null, false)
        {
            this.State = State;
            this.FormattedEndDate = FormattedEndDate;
            this.TrialActive = TrialActive;
            this.TrialDaysRemaining = TrialDaysRemaining;
        }

        public AccountStatusIndicatorState State { get; init; }
        public string FormattedEndDate { get; init; } = string.Empty;
        public bool TrialActive { get; init; }
        public int TrialDaysRemaining { get; init; }
        /// <summary>
        /// A null HasActiveSubscription counts as not active, so both a confirmed active
        /// subscription and a known end date are required.
        /// </summary>
        public bool HasActiveExpiry => HasActiveSubscription == true && EndDate.HasValue;

        /// <summary>
        /// Unlike the constructor above, this conversion sets only State and FormattedEndDate, so
        /// TrialActive stays false and TrialDaysRemaining stays 0.
        /// </summary>
        public static implicit operator SubscriptionAccountStatus(SubscriptionStatus status) =>
            new(status.State == AccountStatusIndicatorState.Active, status.StatusDate, false)
            {
                State = status.State,
                FormattedEndDate = status.FormattedEndDate
            };
    }

    private sealed record AnswerModelComboOption(string AiModel, string Description, IReadOnlyList<string> Efforts, bool SupportsShots, AiModelQualityRangeDto? ArtificialAnalysis)
    {
        /// <summary>
        /// The display name is shown in place of the raw model identifier.
        /// </summary>
        public override string ToString()
        {
            return AiModelPresentation.GetDisplayName(AiModel);
        }
    }

    /// <summary>
    /// Value is what gets compared with the configured effort, and Text is only what is displayed.
    /// </summary>
    private sealed record AnswerModelEffortComboOption(string Value, string Text)
    {
        public override string ToString()
        {
            return Text;
        }
    }

    private sealed record AnswerClarificationButtonState(string Title, string PromptText, double RestingOpacity, TextBlock? TextBlock);

    /// <summary>
    /// Disposing resumes position saving for external pages; the constructor only records the owner
    /// and does not pause anything itself.
    /// </summary>
    private sealed class ExternalPageWindowPositionSaveScope : IDisposable
    {
        private MainWindow? _owner;

        public ExternalPageWindowPositionSaveScope(MainWindow owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            MainWindow? owner = _owner;
            if (owner != null)
            {
                // Clearing the owner before resuming makes a second Dispose do nothing, so each
                // scope resumes saving at most once.
                _owner = null;
                owner.ResumeExternalPageWindowPositionSaving();
            }
        }
    }
}
