/*
 * Lists what can be wrong with a profile; None means nothing is.
 */
using OsTerm.Core.Model;
using OsTerm.Core.Ports;

namespace OsTerm.Application.Services;

public enum ProfileProblem
{
    None,
    InvalidHost,
    MissingUsername,
}
