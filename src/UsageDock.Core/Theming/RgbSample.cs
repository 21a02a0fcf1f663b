/*
 * One color sample with 8-bit red, green and blue channels.
 */
namespace UsageDock.Core.Theming;

public readonly record struct RgbSample(byte Red, byte Green, byte Blue);
