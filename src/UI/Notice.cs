/*
 * Carries a title, a text and an OpenPage string together as one immutable record.
 */
using Microsoft.Web.WebView2.Core;
using SollaLin.Core;
using SollaLin.Scanning;

namespace SollaLin.UI;

public sealed record Notice(string Title, string Text, string OpenPage);
