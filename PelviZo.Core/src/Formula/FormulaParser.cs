/*
 * Declares a message-only exception for formula errors and a parser exposing Parse over an
 * expression.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace PelviZo.Core.Formula;

public class FormulaException : Exception
{
    public FormulaException(string message) : base(message) { }
}

public class FormulaParser
{
    public object Parse(string expression) { return null; }
}
