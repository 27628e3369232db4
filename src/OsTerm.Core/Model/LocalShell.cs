namespace OsTerm.Core.Model;

/// <summary>A local program that can be hosted in a terminal tab.</summary>
public sealed record LocalShell(string Id, string Name, string Executable, string Arguments);
