namespace Conductor.App.Conformance;

/// <summary>Whoever is at the bench: asked to do something physical, answers whether it was done.</summary>
public interface IBenchOperator
{
    Task<bool> RequestAsync(string instruction, CancellationToken cancellationToken = default);
}

/// <summary>An operator at the keyboard: the instruction is printed and a "y" answer means done.</summary>
public sealed class ConsoleBenchOperator(TextWriter console, TextReader input) : IBenchOperator
{
    public async Task<bool> RequestAsync(string instruction, CancellationToken cancellationToken = default)
    {
        await console.WriteLineAsync(instruction).ConfigureAwait(false);
        await console.WriteAsync("Done? [y/N] ").ConfigureAwait(false);
        var answer = await input.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        // End of input (null) and an empty line both count as not done. Any answer starting with y
        // or Y after trimming, such as " yes", counts as done.
        return answer?.Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase) == true;
    }
}
