/*
 * Plain data holder describing the open document and its active view; text fields default to empty
 * strings and the two activity fields default to fixed labels.
 */
namespace ALDADOR.Core.Models;

public class ActiveDocumentInfo
{
    public string Title { get; set; } = string.Empty;

    public string PathName { get; set; } = string.Empty;

    public bool IsFamily { get; set; }

    public bool IsTemplate { get; set; }

    public string AutodeskUsername { get; set; } = string.Empty;

    public string ActiveViewName { get; set; } = string.Empty;

    public string ActiveViewType { get; set; } = string.Empty;

    public string ActivityGroup { get; set; } = "Modelando";

    public string ActivityDetail { get; set; } = "Modelagem";
}
