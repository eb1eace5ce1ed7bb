namespace VAClient.Services;

/// <summary>
/// Observable state of the client's filing outbox, for the status bar and the pause banner.
/// </summary>
public sealed record OutboxStatus(
    int Pending,
    int Rejected,
    string LastFiled,
    string LastRejection);
