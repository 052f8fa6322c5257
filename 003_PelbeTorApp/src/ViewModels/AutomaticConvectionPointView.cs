/*
 * Immutable record of four strings; two instances are equal when all four strings match.
 */
namespace PelbeTor.App.ViewModels;

public sealed record AutomaticConvectionPointView(string Signal, string Ppm, string State, string Details);
