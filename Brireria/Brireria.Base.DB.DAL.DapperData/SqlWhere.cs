/*
 * Translates a small subset of expression trees into SQL text and adds values to the
 * DynamicParameters as @p0, @p1 and so on. Visit handles the boolean structure, and Operand
 * handles each side of a comparison. Properties of the row parameter become quoted column names;
 * everything else is evaluated at translation time.
 */
using System.Linq.Expressions;
using Dapper;

namespace Brireria.Base.DB.DAL.DapperData;

/// <summary>
/// 把查询条件 lambda 译成带参数的 SQL WHERE：==、!=（与 null 比较为 IS [NOT] NULL）、&amp;&amp;、||、
/// string.Contains，以及不引用行的值（常量、捕获变量、枚举，均作参数）
/// </summary>
internal static class SqlWhere
{
    public static string Translate(LambdaExpression where, DynamicParameters parameters)
    {
        // Only the lambda's first parameter is treated as the row.
        return Visit(where.Body, where.Parameters[0], parameters);
    }

    private static string Visit(Expression e, ParameterExpression row, DynamicParameters parameters)
    {
        switch (e)
        {
            case BinaryExpression b when b.NodeType is ExpressionType.AndAlso or ExpressionType.OrElse:
                string op = b.NodeType == ExpressionType.AndAlso ? "AND" : "OR";
                // Each AND or OR is fully parenthesised, so the grouping in the lambda survives in
                // SQL.
                return $"({Visit(b.Left, row, parameters)} {op} {Visit(b.Right, row, parameters)})";
            case BinaryExpression b when b.NodeType is ExpressionType.Equal or ExpressionType.NotEqual:
                bool equal = b.NodeType == ExpressionType.Equal;
                string left = Operand(b.Left, row, parameters);
                string right = Operand(b.Right, row, parameters);
                // Example: x => x.Name == null gives "Name" IS NULL, and x => x.Name != s with s
                // null gives "Name" IS NOT NULL, because a SQL comparison with NULL never matches.
                if (left == null || right == null)
                {
                    return $"{left ?? right} IS {(equal ? "" : "NOT ")}NULL";
                }
                return $"{left} {(equal ? "=" : "<>")} {right}";
            case MethodCallExpression m when m.Method.DeclaringType == typeof(string) && m.Method.Name == nameof(string.Contains) && m.Object != null:
                // instr returns the 1-based position of the substring or 0, so > 0 means contains.
                // SQLite's instr compares case-sensitively.
                return $"instr({Operand(m.Object, row, parameters)}, {Operand(m.Arguments[0], row, parameters)}) > 0";
            default:
                // 不引用行的条件（如 x => true）直接求值
                return (bool)Expression.Lambda(e).Compile().DynamicInvoke() ? "1 = 1" : "1 = 0";
        }
    }

    /// <summary>
    /// 行的属性译为列名；其余求值后作参数，值为 null 时返回 null
    /// </summary>
    private static string Operand(Expression e, ParameterExpression row, DynamicParameters parameters)
    {
        // Unwraps one conversion so that comparisons the compiler wraps in Convert, such as an
        // enum property against an enum value, still reach the property.
        Expression inner = e is UnaryExpression { NodeType: ExpressionType.Convert } u ? u.Operand : e;
        if (inner is MemberExpression m && m.Expression == row)
        {
            return $"\"{m.Member.Name}\"";
        }
        // The value is evaluated once here, so later changes to a captured variable do not affect
        // this SQL.
        object value = Expression.Lambda(e).Compile().DynamicInvoke();
        if (value == null)
        {
            return null;
        }
        // Names follow the current parameter count: the first value becomes @p0 and the second
        // @p1.
        string name = "@p" + parameters.ParameterNames.Count();
        parameters.Add(name, value);
        return name;
    }
}
