using System.Text;

namespace TorvaRia
{
  public class ATable
  {
    private ATableAxis fXAxis, fYAxis;
    private int[,] fValues;

    public ATable(ATableAxis xAxis, ATableAxis yAxis)
    {
      fXAxis = xAxis;
      fYAxis = yAxis;
      fValues = new int[xAxis.GetSize(), yAxis.GetSize()];
    }

    public int GetCellByIndex(int col, int row)
    {
      return fValues[col, row];
    }

    public void SetCellByIndex(int col, int row, int value)
    {
      fValues[col, row] = value;
    }

    public override string ToString()
    {
      StringBuilder builder = new StringBuilder();
      for (int i = 0; i < XAxis.GetSize(); i++)
      {
        builder.Append("\t");
        builder.Append(XAxis.GetLabelByIndex(i));
      }
      for (int i = 0; i < YAxis.GetSize(); i++)
      {
        builder.Append("\n");
        builder.Append(YAxis.GetLabelByIndex(i));
        for (int j = 0; j < XAxis.GetSize(); j++)
        {
          builder.Append("\t");
          builder.Append(GetCellByIndex(j, i).ToString());
        }
      }
      return builder.ToString();
    }

    public ATableAxis XAxis
    {
      get { return fXAxis; }
    }

    public ATableAxis YAxis
    {
      get { return fYAxis; }
    }

    public void Clear()
    {
      for (int i = 0; i < fXAxis.GetSize(); i++)
      {
        for (int j = 0; j < fYAxis.GetSize(); j++)
        {
          SetCellByIndex(i, j, 0);
        }
      }
    }
  }
}
