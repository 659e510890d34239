namespace Garsaza.Client.Desktop.Experiment;

/// <summary>A refusal of the customer's account; the line server passes Code and this Message to the UI as they are.</summary>
internal sealed class CustomerAccountException(string code, string message) : IOException(message)
{
    internal string Code { get; } = code;
}

/// <summary>A refusal whose message is its UPPER_SNAKE code.</summary>
internal sealed class ExperimentCodeException(string code) : IOException(code);
