namespace Futures.Core.Models;

/// <summary>矩形树图中一个块的位置与尺寸。</summary>
public sealed record TreemapRect(string Id, double X, double Y, double Width, double Height);

/// <summary>
/// Squarified treemap 布局（Bruls、Huizing、van Wijk 算法）：
/// 按权重从大到小逐行铺放，每行沿剩余区域的短边排列，只要加入下一块不使本行最差长宽比变差就继续加入。
/// 各块面积与权重成正比，总面积等于容器面积；非正权重的块不参与布局。
/// </summary>
public static class TreemapHelper
{
    public static List<TreemapRect> Squarify(List<(string id, double v)> items, double width, double height)
    {
        var result = new List<TreemapRect>();
        if (width <= 0 || height <= 0) return result;

        var valid = items.Where(i => i.v > 0 && !double.IsNaN(i.v) && !double.IsInfinity(i.v))
                         .OrderByDescending(i => i.v).ToList();
        var total = valid.Sum(i => i.v);
        if (valid.Count == 0 || total <= 0) return result;

        // 权重换算为面积
        var scale = width * height / total;
        var areas = valid.Select(i => (i.id, area: i.v * scale)).ToList();

        double x = 0, y = 0, w = width, h = height;
        var index = 0;
        while (index < areas.Count)
        {
            var side = Math.Min(w, h);
            var rowEnd = index + 1;
            var rowSum = areas[index].area;
            var worst = Worst(areas, index, rowEnd, rowSum, side);
            while (rowEnd < areas.Count)
            {
                var nextSum = rowSum + areas[rowEnd].area;
                var nextWorst = Worst(areas, index, rowEnd + 1, nextSum, side);
                if (nextWorst > worst) break;
                rowSum = nextSum;
                worst = nextWorst;
                rowEnd++;
            }

            // 本行沿短边铺开，厚度 = 行面积 / 短边
            var thickness = rowSum / side;
            var offset = 0.0;
            for (var k = index; k < rowEnd; k++)
            {
                var length = areas[k].area / thickness;
                result.Add(w >= h
                    ? new TreemapRect(areas[k].id, x, y + offset, thickness, length)
                    : new TreemapRect(areas[k].id, x + offset, y, length, thickness));
                offset += length;
            }

            if (w >= h) { x += thickness; w -= thickness; }
            else { y += thickness; h -= thickness; }
            w = Math.Max(w, 0);
            h = Math.Max(h, 0);
            index = rowEnd;
        }
        return result;
    }

    /// <summary>一行块 [start, end) 沿长度 side 排列时的最大长宽比。</summary>
    private static double Worst(List<(string id, double area)> areas, int start, int end, double rowSum, double side)
    {
        var max = double.MinValue;
        var min = double.MaxValue;
        for (var k = start; k < end; k++)
        {
            max = Math.Max(max, areas[k].area);
            min = Math.Min(min, areas[k].area);
        }
        var s2 = side * side;
        var r2 = rowSum * rowSum;
        return Math.Max(s2 * max / r2, r2 / (s2 * min));
    }
}
