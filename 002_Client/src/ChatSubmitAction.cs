namespace Client;

/// <summary>What submitting the chat panel did: nothing (empty input) or handed the text on.</summary>
public enum ChatSubmitAction
{
    NoOp,
    Submitted
}
