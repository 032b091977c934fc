/*
 * Holds one transfer problem as a name, a reason and a detail text.
 */
using System.Windows.Controls;
using DalvaRo.Core;

namespace DalvaRo.Desktop;

public sealed record TransferIssue(string Name, string Reason, string Detail);
