namespace PctCore.Deposito;

/// <summary>
/// NodoBozza and PostoBozza nest in each other; both lists start empty rather than null.
/// </summary>
public sealed class NodoBozza
{
    public string? T { get; set; }
    public int S { get; set; }
    public List<PostoBozza> F { get; set; } = [];
}

public sealed class PostoBozza
{
    public bool A { get; set; }
    public List<NodoBozza> I { get; set; } = [];
}
