/*
 * Sector filter entry whose BaseCodes set ignores case, so "cu" and "CU" count as one code;
 * ToString gives the sector name.
 */
using System;
using System.Collections.Generic;

namespace Futures.Module.Shared.Models;

// 板块分类筛选项:板块名 + 该板块覆盖的品种代码集合
public class SectorFilterItem
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public HashSet<string> BaseCodes { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public override string ToString() => Name;
}
