/*
 * Four compression kinds, which map to deflate levels 0, 1, 6 and 9.
 */
namespace PelnoTro.Desktop.Services;

public enum ZipCompressionKind { Store, Fast, Balanced, Maximum }
