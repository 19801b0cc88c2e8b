namespace Virtue.Launcher;

/// <summary>
/// A <c>launch-token</c> answer, classified so the caller need not remember the rules. The
/// <c>title</c> in the account service's answer is what says <i>which</i> game got a token.
///
/// Reporting it this way, rather than as <c>null</c>, keeps two failures from being the same
/// thing: a user who is signed out needs different words from one running a pre-scoping build.
/// </summary>
public sealed record LaunchTokenResult(LaunchTokenStatus Status, string? Token = null);

/// <summary>What became of a launch-token request.</summary>
public enum LaunchTokenStatus { Issued, NotScoped, SignedOut }
