/// <summary>
/// Three brush sizes, with implicit values 0 to 2 in declared order.
/// </summary>
public enum BrushSize { Small, Medium, Large }
