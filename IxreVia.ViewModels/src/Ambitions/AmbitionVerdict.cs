namespace IxreVia.ViewModels.Ambitions;

/// <summary>
/// How an ambition stands: the figure pinned to it, what the figure is out of, how full it is, and
/// the detail behind the figure.
/// </summary>
public sealed record AmbitionVerdict( AmbitionState State,
                                      string Figure,
                                      string Of,
                                      double Fill,
                                      string Detail );
