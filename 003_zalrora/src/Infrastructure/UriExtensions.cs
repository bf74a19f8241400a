using System;

namespace zalrora.Infrastructure;

public static class UriExtensions
{
    public static Uri AbsolutePath(this Uri relativeUri)
    {
        string absoluteUri = "pack://application:,,,/" + relativeUri.OriginalString;
        return new Uri(absoluteUri, UriKind.Absolute);
    }
}
