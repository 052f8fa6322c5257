/*
 * Records for Bruker data, read as raw complex FIDs or processed real spectra.
 */
using System.Numerics;
namespace DiffusionInversion;
public sealed record BrukerRaw(Complex[,] Data,Jcamp Acquisition,Jcamp Indirect,string Source,int RowBytes,string[] Warnings);
public sealed record BrukerSpectrum(double[,] Data,double[] Ppm,Jcamp Acquisition,Jcamp Processing,string Source);
