// Part of the stand-in for DLinq's provider base (System.Data.DLinq.ProviderBase), written from the
// provider's calls in Lorsafen.Data.Linq. The kinds of query-tree nodes and the small enums.
using System;

namespace System.Data.DLinq.ProviderBase {
    /// <summary>
    /// Node kinds. The numbers matter: OracleFlattener's range tests follow their order, and RefCursor,
    /// which OracleStatement reports, is 0x5a. The alias pairs name one kind each.
    /// </summary>
    internal enum SqlNodeType {
        Add = 0, Alias = 1, AliasRef = 2, And = 3, Assign = 4, Avg = 5, BitAnd = 6, BitNot = 7, BitOr = 8, BitXor = 9,
        Block = 10, Cast = 11, ClientParameter = 12, ArrayConstructor = 13 /*SqlClientArray*/, ClientCase = 14,
        ClientQuery = 15, ClientArray = 16 /*element SqlClientQuery*/, Parameter = 17, Coalesce = 18, Concat = 19,
        Column = 20, ColumnRef = 21, Convert = 22, Count = 23, Count_Big = 24, LongCount = Count_Big, Covar = 25,
        Delete = 26, Divide = 27, Div = Divide, Element = 28, EQ = 29, Exists = 30, ExprSet = 31, FunctionCall = 32,
        GE = 33, GT = 34, Including = 35, Insert = 36, IsNotNull = 37, IsNull = 38, Join = 39, JoinedCollection = 40,
        Link = 41, LE = 42, Literal = 43, Like = 44, LT = 45, Max = 46, Member = 47, Grouping = 48, MemberAssign = 49,
        Min = 50, Mod = 51, Multiply = 52, Mul = Multiply, MethodCall = 53, Multiset = 54, NE = 55, Negate = 56, Not = 57,
        Or = 58, OuterJoinedValue = 59, QuerySet = 60, Row = 61, ScalarSubSelect = 62, SearchedCase = 63, New = 64,
        Select = 65, Nop = 66, SimpleCase = 67, OptionalValue = 68, StDev = 69, Stddev = StDev, Sub = 70,
        SubExpression = 71, SubExpressionRef = 72, Sum = 73, Table = 74, TableValuedFunctionCall = 75, Treat = 76,
        Union = 77, Update = 78, UserQuery = 79, UserRow = 80, Value = 81, Variable = 82, ClientExpression = 83,
        TypeCase = 86, RefCursor = 0x5a
    }

    internal enum SqlJoinType {
        Cross, CrossApply, FullOuter, Inner, LeftOuter, OuterApply, RightOuter
    }

    /// <summary>Default is the state of a new select; only Never keeps the formatter from writing ORDER BY.</summary>
    internal enum SqlOrderingType {
        Default, NoOrder, Never, Always
    }

    internal enum SqlOrderType {
        Ascending, Descending
    }

    [Flags]
    internal enum QueryFormatOptions {
        None = 0, EmitSize = 1, SuppressSize = 2
    }
}
