namespace Application.Exceptions;

/// <summary>The caller's input breaks a rule; the start answers 400 with the message.</summary>
public class ValidationException : Exception
{
    public ValidationException(string message) : base(message) { }
}

/// <summary>The start answers 404 with the message.</summary>
public class NotFoundException : Exception
{
    public NotFoundException(string message) : base(message) { }
}
