namespace Conductor.App;

/// <summary>The end of one onboarding attempt.</summary>
public readonly record struct OnboardingResult(
    bool Joined,
    string Sentence,
    string? BoardIp = null);
