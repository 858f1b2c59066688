namespace PelviTro.Domain.Lab;

/// <summary>A lab case's lifecycle: drafted → sent → in progress → received → fitted (or cancelled).</summary>
public enum LabCaseStatus { Draft, Sent, InProgress, Received, Fitted, Cancelled }
