/// <summary>
/// Whole-number grid coordinates of a city block (x across, y along the world z axis).
/// </summary>
[System.Serializable]
public struct Point
{
    public int x;
    public int y;

    public Point(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}
