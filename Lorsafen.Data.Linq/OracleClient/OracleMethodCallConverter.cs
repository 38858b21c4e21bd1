/*
 * Translates .NET member accesses, method calls, constructors, type cases and conversions inside a
 * LINQ query tree into SQL nodes for an Oracle back end, building every node through the inherited
 * sql factory. Each visit method first visits its child expressions and then picks a translation
 * by the CLR type or declaring type and the member or method name. When a type is handled but the
 * member is not, it throws an Exception whose message names ORACLE. Otherwise the node is kept as
 * a plain member or call. DateTime parts are read with TO_CHAR format masks, TimeSpan values are
 * treated as a long tick count, and string tests become LIKE patterns escaped by shared helpers.
 */
using System;
using System.Collections.Generic;
using System.Data.DLinq.ProviderBase;
using System.Expressions;
using System.Reflection;
using System.Text;
using System.Data.DLinq;

namespace Lorsafen.Data.Linq.OracleClient {
    /// <summary>
    /// Overrides the visit hooks of MethodCallConverter and holds no state of its own. It relies on
    /// the base class for sql, Eval, CastExpression and CreateComparison, and on the base visits
    /// for every node it does not rewrite.
    /// </summary>
    internal class OracleMethodCallConverter : MethodCallConverter {
        /// <summary>
        /// Only forwards both arguments to the base class; nothing else is set up here.
        /// </summary>
        internal OracleMethodCallConverter(
            SqlFactory factory,
            SqlEval eval)
            : base(factory, eval) {
        }
        /// <summary>
        /// Visits the owning expression first, so every branch below tests the CLR type of the
        /// already converted child. The branch is chosen by that type: string Length, Nullable
        /// Value and HasValue, DateTime parts, and TimeSpan members are rewritten. Any other type
        /// keeps an ordinary member node.
        /// </summary>
        internal override SqlNode VisitMember(SqlMember m) {
            SqlExpression from = this.VisitExpression(m.Expression);
            MemberInfo mem = m.Member;
            Expression sourceExpression = m.SourceExpression;
            string datePart = null;
            SqlExpression functionCall;

            // Only the Length member of a string is mapped, to LENGTH typed as int; other string
            // members fall through to the DateTime and TimeSpan tests, fail both and end as a
            // plain member.
            if (typeof(string) == from.ClrType && "Length" == mem.Name) {
                functionCall = sql.FunctionCall(typeof(int), "LENGTH", new SqlExpression[] { from }, sourceExpression);
            } else if (TypeSystem.IsNullableType(from.ClrType)) {
                if ("Value" == mem.Name) {
                    functionCall = sql.UnaryValueOf(from, sourceExpression);
                } else if ("HasValue" == mem.Name) {
                    functionCall = sql.Unary(SqlNodeType.IsNotNull, from, sourceExpression);
                } else {
                    throw MemberNotSupported(mem);
                }
            } else if (typeof(DateTime) == from.ClrType) {
                // The assignment inside the test stores the mask that GetDatePart found; null
                // means the name is not a simple part. The mask travels as a variable named by the
                // quoted mask text, so Year becomes TO_CHAR(x, 'YYYY').
                if ((datePart = GetDatePart(mem.Name)) != null) {
                    functionCall = sql.FunctionCall(typeof(int), "TO_CHAR", new SqlExpression[] { from
                        , new SqlVariable(typeof(void), null, datePart, sourceExpression) }, sourceExpression);
                } else if ("TimeOfDay" == mem.Name) {
                    // Rebuilds the time of day as ticks from its formatted parts. 36,000,000,000
                    // ticks per hour, 600,000,000 per minute and 10,000,000 per second, so
                    // 14:30:15 gives 504e9 + 18e9 + 0.15e9 = 522.15e9 ticks. The 'FF3' part, the
                    // milliseconds, is scaled by 10,000, the ticks in one millisecond.
                    functionCall = sql.ConvertTo(typeof(TimeSpan), sql.Add(
                        sql.Multiply(sql.ConvertToBigint(sql.FunctionCall(typeof(int), "TO_CHAR", new SqlExpression[] { from
                                , new SqlVariable(typeof(void), null, "'HH24'", sourceExpression) }, sourceExpression)), TimeSpan.TicksPerHour),
                        sql.Multiply(sql.ConvertToBigint(sql.FunctionCall(typeof(int), "TO_CHAR", new SqlExpression[] { from
                                , new SqlVariable(typeof(void), null, "'MI'", sourceExpression) }, sourceExpression)), TimeSpan.TicksPerMinute),
                        sql.Multiply(sql.ConvertToBigint(sql.FunctionCall(typeof(int), "TO_CHAR", new SqlExpression[] { from
                                , new SqlVariable(typeof(void), null, "'SS'", sourceExpression) }, sourceExpression)), TimeSpan.TicksPerSecond),
                        sql.Multiply(sql.ConvertToBigint(sql.FunctionCall(typeof(int), "TO_CHAR", new SqlExpression[] { from
                                , new SqlVariable(typeof(void), null, "'FF3'", sourceExpression) }, sourceExpression)), TimeSpan.TicksPerMillisecond)
                    ));

                } else if ("DayOfWeek" == mem.Name) {
                    // The 'D' mask gives a day-of-week number. It is then shifted by the
                    // @@DATEFIRST variable plus 6 and reduced mod 7.
                    var dateFormatCol = sql.FunctionCall(typeof(int), "TO_CHAR", new SqlExpression[] { from
                                , new SqlVariable(typeof(void), null, "'D'", sourceExpression) }, sourceExpression);
                    
                    // Worked case: with D at 1 and the variable at 7, (1 + (7 + 6)) mod 7 = 14 mod
                    // 7 = 0; with D at 3 it gives 16 mod 7 = 2. The remainder is always in 0..6
                    // for non-negative input, then cast to int.
                    functionCall = sql.ConvertToInt(
                        sql.Mod(
                            sql.Add(dateFormatCol, sql.Add(new SqlVariable(typeof(int), sql.Default(typeof(int)), "@@DATEFIRST", sourceExpression), 6)), 7L)
                    );
                } else {
                    throw MemberNotSupported(mem);
                }
            } else if (typeof(TimeSpan) == from.ClrType) {
                // Retypes the visited node in place as long, so all arithmetic below treats it as
                // a tick count. This runs before the switch, so even a member that then throws has
                // already changed the node's type.
                from.SetClrType(typeof(long));
                switch (mem.Name) {
                    // Ticks is the stored long itself, so no SQL is added.
                    case "Ticks":
                        functionCall = from;
                        break;
                    // The Total members convert to double before dividing so the fraction
                    // survives. For example, 15,000,000 ticks / TicksPerSecond (10,000,000) = 1.5
                    // seconds, where integer division would give 1.
                    case "TotalMilliseconds":
                        functionCall = sql.Divide(sql.ConvertToDouble(from), TimeSpan.TicksPerMillisecond);
                        break;
                    case "TotalSeconds":
                        functionCall = sql.Divide(sql.ConvertToDouble(from), TimeSpan.TicksPerSecond);
                        break;
                    case "TotalMinutes":
                        functionCall = sql.Divide(sql.ConvertToDouble(from), TimeSpan.TicksPerMinute);
                        break;
                    case "TotalHours":
                        functionCall = sql.Divide(sql.ConvertToDouble(from), TimeSpan.TicksPerHour);
                        break;
                    case "TotalDays":
                        functionCall = sql.Divide(sql.ConvertToDouble(from), TimeSpan.TicksPerDay);
                        break;
                    // The component members divide down to whole units, cast to bigint and keep
                    // the remainder within that unit's range. For 14:30:15 (522,150,000,000
                    // ticks): 52,215,000 ms mod 1000 = 0, 52,215 s mod 60 = 15, 870 min mod 60 =
                    // 30, 14 h mod 24 = 14.
                    case "Milliseconds":
                        functionCall = sql.ConvertToInt(sql.Mod(sql.ConvertToBigint(sql.Divide(from, TimeSpan.TicksPerMillisecond)), 1000L));
                        break;
                    case "Seconds":
                        functionCall = sql.ConvertToInt(sql.Mod(sql.ConvertToBigint(sql.Divide(from, TimeSpan.TicksPerSecond)), 60L));
                        break;
                    case "Minutes":
                        functionCall = sql.ConvertToInt(sql.Mod(sql.ConvertToBigint(sql.Divide(from, TimeSpan.TicksPerMinute)), 60L));
                        break;
                    case "Hours":
                        functionCall = sql.ConvertToInt(sql.Mod(sql.ConvertToBigint(sql.Divide(from, TimeSpan.TicksPerHour)), 24L));
                        break;
                    // Days has no upper range to wrap, so it is the quotient by TicksPerDay cast
                    // to int with no bigint step and no mod.
                    case "Days":
                        functionCall = sql.ConvertToInt(sql.Divide(from, TimeSpan.TicksPerDay));
                        break;
                    default:
                        throw MemberNotSupported(mem);
                }
            } else {
                // Types with no special handling keep an ordinary member access on the visited
                // child.
                functionCall = sql.Member(from, mem);
            }
            return functionCall;
        }

        /// <summary>
        /// Visits the target object and each argument first, writing every result back into the
        /// same node. The helpers below therefore see converted operands. The translation is then
        /// chosen by static versus instance call and by the declaring type.
        /// </summary>
        internal override SqlExpression VisitMethodCall(SqlMethodCall methodCall) {
            methodCall.Object = this.VisitExpression(methodCall.Object);
            for (int i = 0, n = methodCall.Arguments.Count; i < n; i++) {
                methodCall.Arguments[i] = this.VisitExpression(methodCall.Arguments[i]);
            }
            // The declaring type decides which helper runs, so a method inherited from another
            // type is routed by the type that declares it.
            Type declType = methodCall.Method.DeclaringType;
            Expression sourceExpression = methodCall.SourceExpression;
            SqlExpression result = null;
            // On the static path Math, string and Convert go to their helpers. The DateTime and
            // TimeSpan branch is empty, so their statics leave result null and reach the operator
            // mapping below.
            if (methodCall.Method.IsStatic) {
                //Translate statics
                if (typeof(Math) == declType) {
                    // TranslateMathMethod never returns null; an unknown Math name or arity throws
                    // there instead of reaching the operator mapping.
                    result = TranslateMathMethod(methodCall.Method, methodCall.Arguments, sourceExpression);
                } else if (typeof(string) == declType) {
                    result = TranslateStringStaticMethod(methodCall, sourceExpression);
                } else if (typeof(DateTime) == declType
                       || typeof(TimeSpan) == declType) {
                } else if (typeof(Convert) == declType) {
                    // TranslateConvertStaticMethod returns null for names or arities it does not
                    // know, which sends the call on to the operator mapping and usually to the
                    // throw.
                    result = TranslateConvertStaticMethod(methodCall, sourceExpression);
                }
                // Fallback for statics no helper handled: user-defined operator methods, found by
                // their op_ names, become SQL binary or unary nodes over the already visited
                // arguments.
                if (null == result) {
                    string operationOverload;
                    // The provider type for the return type is checked first. When it is
                    // runtime-only, no operator is mapped and only the op_Implicit keep-as-is rule
                    // below can save the call.
                    ProviderType resultSqlType = sql.Default(methodCall.Method.ReturnType);
                    // The null check on the name is combined with the assignment, so the switch
                    // reads the method name through operationOverload.
                    if (!resultSqlType.IsRuntimeOnlyType && null != (operationOverload = methodCall.Method.Name)) {
                        switch (operationOverload) {
                            case "op_Equality":
                                result = sql.Binary(SqlNodeType.EQ, methodCall.Arguments[0], methodCall.Arguments[1]);
                                break;
                            case "op_Inequality":
                                result = sql.Binary(SqlNodeType.NE, methodCall.Arguments[0], methodCall.Arguments[1]);
                                break;
                            case "op_LessThan":
                                result = sql.Binary(SqlNodeType.LT, methodCall.Arguments[0], methodCall.Arguments[1]);
                                break;
                            case "op_LessThanOrEqual":
                                result = sql.Binary(SqlNodeType.LE, methodCall.Arguments[0], methodCall.Arguments[1]);
                                break;
                            case "op_GreaterThan":
                                result = sql.Binary(SqlNodeType.GT, methodCall.Arguments[0], methodCall.Arguments[1]);
                                break;
                            case "op_GreaterThanOrEqual":
                                result = sql.Binary(SqlNodeType.GE, methodCall.Arguments[0], methodCall.Arguments[1]);
                                break;
                            // Both conversion operators become a plain conversion of the single
                            // argument to the call's own CLR type.
                            case "op_Explicit":
                            case "op_Implicit":
                                result = sql.ConvertTo(methodCall.ClrType, methodCall.Arguments[0]);
                                break;
                            case "op_Multiply":
                                result = sql.Binary(SqlNodeType.Mul, methodCall.Arguments[0], methodCall.Arguments[1]);
                                break;
                            case "op_Division":
                                result = sql.Binary(SqlNodeType.Div, methodCall.Arguments[0], methodCall.Arguments[1]);
                                break;
                            case "op_Subtraction":
                                result = sql.Binary(SqlNodeType.Sub, methodCall.Arguments[0], methodCall.Arguments[1]);
                                break;
                            case "op_Addition":
                                result = sql.Binary(SqlNodeType.Add, methodCall.Arguments[0], methodCall.Arguments[1]);
                                break;
                            case "op_Modulus":
                                result = sql.Binary(SqlNodeType.Mod, methodCall.Arguments[0], methodCall.Arguments[1]);
                                break;
                            case "op_BitwiseAnd":
                                result = sql.Binary(SqlNodeType.BitAnd, methodCall.Arguments[0], methodCall.Arguments[1]);
                                break;
                            case "op_BitwiseOr":
                                result = sql.Binary(SqlNodeType.BitOr, methodCall.Arguments[0], methodCall.Arguments[1]);
                                break;
                            case "op_ExclusiveOr":
                                result = sql.Binary(SqlNodeType.BitXor, methodCall.Arguments[0], methodCall.Arguments[1]);
                                break;
                            case "op_UnaryNegation":
                                result = sql.Unary(SqlNodeType.Negate, methodCall.Arguments[0], sourceExpression);
                                break;
                            case "op_OnesComplement":
                                result = sql.Unary(SqlNodeType.BitNot, methodCall.Arguments[0], sourceExpression);
                                break;
                            // op_False is written as NOT of the operand.
                            case "op_False":
                                result = sql.Unary(SqlNodeType.Not, methodCall.Arguments[0], sourceExpression);
                                break;
                            // op_True needs no SQL; the operand already is the truth value.
                            case "op_True":
                                result = methodCall.Arguments[0];
                                break;
                            default:
                                break;
                        }
                    }
                    // When nothing matched, an op_Implicit call is kept untranslated as the method
                    // call node; every other unmatched static throws.
                    if (null == result) {
                        if ("op_Implicit" != methodCall.Method.Name)
                            throw new Exception("Static method " + methodCall.Method + " has not supported translation to ORACLE.");
                        result = methodCall;
                    }
                }
            } else {
                // For any declaring type, instance Equals with one argument becomes an equality
                // test between the target and that argument.
                if ("Equals" == methodCall.Method.Name && 1 == methodCall.Arguments.Count) {
                    result = sql.Binary(SqlNodeType.EQ, methodCall.Object, methodCall.Arguments[0]);
                } else if ("ToString" == methodCall.Method.Name && 0 == methodCall.Arguments.Count) {
                    SqlExpression expr = methodCall.Object;
                    if (!expr.ClrType.IsPrimitive
                        && typeof(DateTime) != expr.ClrType) {
                        throw new Exception("Method ToString can only be translated to ORACLE for pimitive types");
                    }
                    // ConvertToString sends double through the TO_CHAR helper and every other type
                    // through a plain conversion to string.
                    result = ConvertToString(expr);
                } else {
                    // String instance methods go to TranslateStringMethod, which throws on names
                    // it does not support. The TimeSpan and DateTime branches are empty, so their
                    // instance calls keep the original call node.
                    if (typeof(string) == declType) {
                        result = TranslateStringMethod(methodCall.Method, methodCall.Object, methodCall.Arguments, sourceExpression);
                    } else if (typeof(TimeSpan) == declType) {
                    } else if (typeof(DateTime) == declType) {
                    }
                    // A null result here means no translation applies, so the visited call node
                    // itself is returned.
                    result = result ?? methodCall;
                }
            }
            return result;

        }
        /// <summary>
        /// Lets the base class visit the constructor first. It then checks constructors of the
        /// three server types: string, DateTime and TimeSpan. Constructors of other types return
        /// the base result unchanged.
        /// </summary>
        internal override SqlExpression VisitNew(SqlNew sox) {
            SqlExpression result = base.VisitNew(sox);
            Expression sourceExpression = sox.SourceExpression;
            if (IsServerType(sox.ClrType)) {
                if (typeof(string) == sox.ClrType) {
                    // Only the string(char, int) constructor has a SQL form; any other string
                    // constructor throws.
                    if (!(typeof(string) == sox.ClrType && 2 == sox.Args.Count && typeof(char) == sox.Args[0].ClrType && typeof(int) == sox.Args[1].ClrType)) {
                        throw new Exception("The used string constructor is not supported");
                    }
                    // RPAD pads the one-character string to the requested length using that same
                    // character. For example, new string('x', 3) becomes RPAD('x', 3, 'x'), which
                    // is 'xxx'.
                    result = sql.FunctionCall(typeof(string), "RPAD", new SqlExpression[] { sox.Args[0], sox.Args[1], sox.Args[0] }, sourceExpression);
                } else if (typeof(TimeSpan) == sox.ClrType || typeof(DateTime) == sox.ClrType) {
                    // DateTime and TimeSpan constructors return the node passed in, not the
                    // base-visited result.
                    result = sox;
                } else {
                    throw new Exception("Constructor of server type " + sox.ClrType + " not implemented");
                }
            }
            return result;
        }
        /// <summary>
        /// Visits the discriminator and then each when's match and binding, collecting them in
        /// enumeration order. If every binding is a SqlNew, the type case itself is kept with its
        /// visited parts written back. Otherwise it is replaced by a plain CASE over the
        /// discriminator.
        /// </summary>
        internal override SqlExpression VisitTypeCase(SqlTypeCase typeCase) {
            typeCase.Discriminator = base.VisitExpression(typeCase.Discriminator);
            List<SqlExpression> lmatches = new List<SqlExpression>();
            List<SqlExpression> ltypeBindings = new List<SqlExpression>();
            // Starts true, so a type case with no whens counts as all SqlNew and is returned as
            // is.
            bool lisAllBindingsATypeCase = true;
            foreach (SqlTypeCaseWhen w in typeCase.Whens) {
                var lmatch = this.VisitExpression(w.Match);
                var ltypeBinding = this.VisitExpression(w.TypeBinding);
                // One binding that is not a SqlNew turns the flag off for the rest of the loop.
                lisAllBindingsATypeCase = lisAllBindingsATypeCase && ltypeBinding is SqlNew;
                lmatches.Add(lmatch);
                ltypeBindings.Add(ltypeBinding);
            }
            SqlExpression result;
            if (!lisAllBindingsATypeCase) {
                // The CASE takes the visited matches and bindings in the same order as the whens.
                result = sql.Case(typeCase.ClrType, typeCase.Discriminator, lmatches, ltypeBindings, typeCase.SourceExpression);
            } else {
                // The lists were filled in the same order as Whens was enumerated, so index i
                // pairs each when with its own visited parts.
                for (int i = 0, n = typeCase.Whens.Count; i < n; i++) {
                    SqlTypeCaseWhen w = typeCase.Whens[i];
                    w.Match = lmatches[i];
                    w.TypeBinding = ltypeBindings[i];
                }
                result = typeCase;
            }
            return result;
        }
        /// <summary>
        /// A Convert to or from char has its operand visited and stored back, then is handed to the
        /// base CastExpression. Every other unary, including other conversions, goes to the base
        /// visit unchanged.
        /// </summary>
        internal override SqlExpression VisitUnaryOperator(SqlUnary unary) {
            SqlExpression result;
            if (SqlNodeType.Convert == unary.NodeType) {
                Type unaryType = unary.ClrType;
                SqlExpression exp = unary.Operand;
                // The test reads the operand's type before visiting, so it uses the type of the
                // original operand.
                if (typeof(char) == unaryType || typeof(char) == exp.ClrType) {
                    exp = this.VisitExpression(unary.Operand);
                    unary.Operand = exp;
                    result = base.CastExpression(unaryType, exp);
                } else {
                    result = base.VisitUnaryOperator(unary);
                }
            } else {
                result = base.VisitUnaryOperator(unary);
            }
            return result;
        }
        /// <summary>
        /// Builds a TO_CHAR call from three arguments: a type node written as NVARCHAR with the
        /// literal 30, the double value, and the literal 2. Both ConvertToString and the
        /// Convert.ToString path use it for doubles.
        /// </summary>
        private SqlExpression ConvertDoubleToString(SqlExpression expression) {
            SqlExpression cast = sql.FunctionCall(typeof(void), "NVARCHAR", new SqlExpression[] { sql.Literal(30, expression.SourceExpression) }, expression.SourceExpression);
            return sql.FunctionCall(typeof(string), "TO_CHAR", new SqlExpression[] { cast, expression, sql.Literal(2, expression.SourceExpression) }, expression.SourceExpression);
        }
        /// <summary>
        /// A string passes through untouched, a double uses the TO_CHAR helper, and any other type
        /// becomes a plain conversion to string.
        /// </summary>
        private SqlExpression ConvertToString(SqlExpression expression) {
            SqlExpression result;
            if (typeof(string) == expression.ClrType) {
                result = expression;
            } else if (typeof(double) == expression.ClrType) {
                result = this.ConvertDoubleToString(expression);
            } else {
                result = this.sql.ConvertTo(typeof(string), expression);
            }
            return result;
        }
        /// <summary>
        /// Takes only the first list item; callers check the count first and any further items are
        /// ignored.
        /// </summary>
        private SqlExpression CreateFunctionCallStatic1(Type type, string functionName, IList<SqlExpression> parameters, Expression sourceExpression) {
            return sql.FunctionCall(type, functionName, new SqlExpression[] { parameters[0] }, sourceExpression);
        }
        /// <summary>
        /// Takes only the first two list items; callers check the count first.
        /// </summary>
        private SqlExpression CreateFunctionCallStatic2(Type type, string functionName, IList<SqlExpression> parameters, Expression sourceExpression) {
            return sql.FunctionCall(type, functionName, new SqlExpression[] { parameters[0], parameters[1] }, sourceExpression);
        }
        /// <summary>
        /// Puts the escape character before every %, _, [ and ^ and before the escape character
        /// itself, so each is read literally in a LIKE pattern. With '~', the text 50%_a~ becomes
        /// 50~%~_a~~. Doubling the escape keeps a literal ~ from escaping the next character.
        /// </summary>
        private static string EscapeLikeText(string value, char escape) {
            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char ch in value) {
                if ('%' == ch || '_' == ch || '[' == ch || '^' == ch || escape == ch) {
                    builder.Append(escape);
                }
                builder.Append(ch);
            }
            return builder.ToString();
        }
        /// <summary>
        /// Maps a DateTime property name to an Oracle TO_CHAR format mask, quotes included, ready
        /// to be emitted as text. It returns null for any other name so VisitMember can go on to
        /// test TimeOfDay and DayOfWeek.
        /// </summary>
        private static string GetDatePart(string memberName) {
            string datePart;
            switch (memberName) {
                case "Year":
                    datePart = "'YYYY'";
                    break;
                case "Month":
                    datePart = "'MM'";
                    break;
                case "Day":
                    datePart = "'DD'";
                    break;
                case "DayOfYear":
                    datePart = "'DDD'";
                    break;
                case "Hour":
                    datePart = "'HH24'";
                    break;
                case "Minute":
                    datePart = "'MI'";
                    break;
                case "Second":
                    datePart = "'SS'";
                    break;
                case "Millisecond":
                    datePart = "'FF3'";
                    break;
                default:
                    datePart = null;
                    break;
            }
            return datePart;
        }
        /// <summary>
        /// Names the three types whose constructors VisitNew inspects.
        /// </summary>
        private static bool IsServerType(Type type) {
            return typeof(string) == type
                || typeof(DateTime) == type
                || typeof(TimeSpan) == type;
        }
        /// <summary>
        /// Returns the exception instead of throwing it, so callers write throw
        /// MemberNotSupported(mem). The compiler then knows that branch ends, and functionCall
        /// counts as definitely assigned on the other paths.
        /// </summary>
        private static Exception MemberNotSupported(MemberInfo member) {
            return new Exception("The member "
                + member.DeclaringType + "."
                + member.Name + " has not supported translation to ORACLE");
        }
        /// <summary>
        /// Tests the same four pattern characters as EscapeLikeText but not the escape character.
        /// Text holding only ~ is therefore left as is, and the LIKE gets a null escape expression.
        /// </summary>
        private static bool RequiresEscape(string value) {
            return value.Contains("%")
                || value.Contains("_")
                || value.Contains("[")
                || value.Contains("^");
        }
        /// <summary>
        /// Handles only single-argument Convert calls, mapping the method name to a target CLR
        /// type. For unknown names and other arities it returns null so VisitMethodCall tries its
        /// operator mapping next.
        /// </summary>
        private SqlExpression TranslateConvertStaticMethod(SqlMethodCall methodCall, Expression sourceExpression) {
            SqlExpression result;
            if (1 == methodCall.Arguments.Count) {
                SqlExpression expression = methodCall.Arguments[0];
                string convertMethod = methodCall.Method.Name;
                Type convertTo = null;
                if (!string.IsNullOrEmpty(convertMethod)) {
                    switch (convertMethod) {
                        case "ToBoolean":
                            convertTo = typeof(bool);
                            break;
                        case "ToDecimal":
                            convertTo = typeof(decimal);
                            break;
                        case "ToByte":
                            convertTo = typeof(byte);
                            break;
                        case "ToChar":
                            convertTo = typeof(char);
                            break;
                        case "ToDateTime":
                            convertTo = typeof(DateTime);
                            break;
                        case "ToDouble":
                            convertTo = typeof(double);
                            break;
                        case "ToInt16":
                            convertTo = typeof(Int16);
                            break;
                        case "ToInt32":
                            convertTo = typeof(Int32);
                            break;
                        case "ToInt64":
                            convertTo = typeof(Int64);
                            break;
                        case "ToSingle":
                            convertTo = typeof(Single);
                            break;
                        case "ToString":
                            convertTo = typeof(string);
                            break;
                        case "ToSByte":
                            convertTo = typeof(sbyte);
                            break;
                        case "ToUInt16":
                            convertTo = typeof(Int16);
                            break;
                        case "ToUInt32":
                            convertTo = typeof(Int32);
                            break;
                        case "ToUInt64":
                            convertTo = typeof(Int64);
                            break;
                    }
                }
                // A null target means the name did not match a known Convert method.
                if (null == convertTo) {
                    result = null;
                } else {
                    // Convert.ToString on a double takes the same TO_CHAR path as ConvertToString.
                    // Every other pair goes to the base CastExpression.
                    if (typeof(string) == convertTo && typeof(double) == expression.ClrType) {
                        result = ConvertDoubleToString(expression);
                    } else {
                        result = this.CastExpression(convertTo, expression);
                    }
                }
            } else {
                result = null;
            }
            return result;
        }
        /// <summary>
        /// Maps named decimal arithmetic methods with two arguments to SQL binary nodes. Any other
        /// name or arity throws.
        /// </summary>
        internal SqlExpression TranslateDecimalMethod(SqlMethodCall methodCall, Expression sourceExpression) {
            string operationOverload = null;
            if (2 == methodCall.Arguments.Count && null != (operationOverload = methodCall.Method.Name)) {
                if ("Multiply" == operationOverload) {
                    return sql.Binary(SqlNodeType.Mul, methodCall.Arguments[0], methodCall.Arguments[1]);
                }
                if ("Divide" == operationOverload) {
                    return sql.Binary(SqlNodeType.Div, methodCall.Arguments[0], methodCall.Arguments[1]);
                }
                if ("Subtract" == operationOverload) {
                    return sql.Binary(SqlNodeType.Sub, methodCall.Arguments[0], methodCall.Arguments[1]);
                }
                if ("Add" == operationOverload) {
                    return sql.Binary(SqlNodeType.Add, methodCall.Arguments[0], methodCall.Arguments[1]);
                }
                if ("Remainder" == operationOverload) {
                    return sql.Binary(SqlNodeType.Mod, methodCall.Arguments[0], methodCall.Arguments[1]);
                }
                if ("Negate" == operationOverload) {
                    return sql.Unary(SqlNodeType.Negate, methodCall.Arguments[0], sourceExpression);
                }
            }
            throw new Exception("The decimal method " + methodCall.Method.Name + " has no supported translation to ORACLE");
        }
        /// <summary>
        /// One case per supported Math method, each checking its argument count and throwing on a
        /// mismatch. Abs and Sign keep the argument's CLR type. Max and Min become CASE
        /// expressions, and the other functions are typed double.
        /// </summary>
        internal SqlExpression TranslateMathMethod(MethodInfo method, List<SqlExpression> parameters, Expression sourceExpression) {
            string methodName = method.Name;
            SqlExpression result;
            if (!string.IsNullOrEmpty(methodName)) {
                switch (methodName) {
                    case "Abs":
                        if (1 == parameters.Count) {
                            result = sql.FunctionCall(parameters[0].ClrType, "ABS", new SqlExpression[] { parameters[0] }, sourceExpression);
                            break;
                        }
                        throw new Exception("Unhandled overload of method System.Math." + method.Name);
                    case "Acos":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "ACOS", parameters, sourceExpression);
                        break;
                    case "Asin":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "ASIN", parameters, sourceExpression);
                        break;
                    case "Atan":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "ATAN", parameters, sourceExpression);
                        break;
                    case "Atan2":
                        if (2 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic2(typeof(double), "ATAN2", parameters, sourceExpression);
                        break;
                    case "BigMul":
                        if (2 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        // Both factors are widened to bigint before multiplying, so the product of
                        // two int values is computed at that width.
                        result = sql.Multiply(sql.ConvertToBigint(parameters[0]), sql.ConvertToBigint(parameters[1]));
                        break;
                    case "Ceiling":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "CEIL", parameters, sourceExpression);
                        break;
                    case "Cos":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "COS", parameters, sourceExpression);
                        break;
                    case "Cosh":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "COSH", parameters, sourceExpression);
                        break;
                    case "Exp":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "EXP", parameters, sourceExpression);
                        break;
                    case "Floor":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "FLOOR", parameters, sourceExpression);
                        break;
                    // Math.Log with one argument is the natural logarithm, so it maps to LN.
                    case "Log":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "LN", parameters, sourceExpression);
                        break;
                    case "Log10":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "LOG", parameters, sourceExpression);
                        break;
                    case "Max":
                        if (2 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        else {
                            // CASE WHEN a < b THEN b ELSE a: for 3 and 5 the test holds and gives
                            // 5; for 5 and 3 it fails and gives 5. When either side is NULL the
                            // test is not true, so the ELSE value, the first argument, is
                            // returned.
                            SqlExpression cond = sql.Binary(SqlNodeType.LT, parameters[0], parameters[1]);
                            result = sql.SearchedCase(new SqlWhen[] { new SqlWhen(cond, parameters[1]) }, parameters[0], sourceExpression);
                        }
                        break;
                    case "Min":
                        if (2 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        else {
                            // CASE WHEN a < b THEN a ELSE b: for 3 and 5 it gives 3. Equal values
                            // take the ELSE branch, which returns the same value.
                            SqlExpression cond = sql.Binary(SqlNodeType.LT, parameters[0], parameters[1]);
                            result = sql.SearchedCase(new SqlWhen[] { new SqlWhen(cond, parameters[0]) }, parameters[1], sourceExpression);
                        }
                        break;
                    case "Pow":
                        if (2 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic2(typeof(double), "POWER", parameters, sourceExpression);
                        break;
                    // Either arity is accepted: ROUND(x) or ROUND(x, digits), with the arguments
                    // passed in order.
                    case "Round":
                        if (1 != parameters.Count) {
                            if (2 != parameters.Count) {
                                throw new Exception("Unhandled overload of method System.Math." + method.Name);
                            }
                            result = CreateFunctionCallStatic2(typeof(double), "ROUND", parameters, sourceExpression);
                        }
                        else {
                            result = CreateFunctionCallStatic1(typeof(double), "ROUND", parameters, sourceExpression);
                        }
                        break;
                    case "Sign":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = sql.FunctionCall(parameters[0].ClrType, "SIGN", new SqlExpression[] { parameters[0] }, sourceExpression);
                        break;
                    case "Sin":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "SIN", parameters, sourceExpression);
                        break;
                    case "Sinh":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "SINH", parameters, sourceExpression);
                        break;
                    case "Sqrt":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "SQRT", parameters, sourceExpression);
                        break;
                    case "Tan":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "TAN", parameters, sourceExpression);
                        break;
                    case "Tanh":
                        if (1 != parameters.Count) {
                            throw new Exception("Unhandled overload of method System.Math." + method.Name);
                        }
                        result = CreateFunctionCallStatic1(typeof(double), "TANH", parameters, sourceExpression);
                        break;
                    // Either arity is accepted and maps to TRUNC with the arguments passed in
                    // order.
                    case "Truncate":
                        if (1 != parameters.Count) {
                            if (2 != parameters.Count) {
                                throw new Exception("Unhandled overload of method System.Math." + method.Name);
                            }
                            result = CreateFunctionCallStatic2(typeof(double), "TRUNC", parameters, sourceExpression);
                        }
                        else {
                            result = CreateFunctionCallStatic1(typeof(double), "TRUNC", parameters, sourceExpression);
                        }
                        break;
                    default:
                        throw new Exception("Unhandled static System.Math method " + method.Name);
                }
            }
            else {
                throw new Exception("Unhandled static System.Math method " + method.Name);
            }
            return result;
        }
        /// <summary>
        /// Maps string instance methods to Oracle functions, or to LIKE for Contains, StartsWith
        /// and EndsWith. Most cases return directly. Only the LIKE cases set result and break, and
        /// the unsupported names throw.
        /// </summary>
        internal SqlExpression TranslateStringMethod(MethodInfo method, SqlExpression expression, List<SqlExpression> parameters, Expression sourceExpression) {
            string methodName = method.Name;
            SqlExpression result;
            if (!string.IsNullOrEmpty(methodName)) {
                String parameterStringValue;
                SqlExpression escapeExpression;
                SqlExpression patternExpression;
                switch (methodName) {
                    case "Contains":
                        if (1 != parameters.Count) {
                            throw new Exception("The used overload of System.String." + method.Name + " has no supported translation to ORACLE");
                        } else {
                            // The search text is evaluated now through base.Eval, so the argument
                            // must be computable on the client. The resulting pattern is sent as a
                            // parameter instead of being built in SQL.
                            parameterStringValue = base.Eval(parameters[0]).ToString();
                            escapeExpression = null;
                            // When the text holds a pattern character it is escaped with ~ and a ~
                            // escape literal is passed to LIKE. For example, Contains("a_b")
                            // becomes LIKE '%a~_b%' with escape '~'.
                            if (RequiresEscape(parameterStringValue)) {
                                parameterStringValue = EscapeLikeText(parameterStringValue, '~');
                                escapeExpression = sql.Literal("~", sourceExpression);
                            }
                            patternExpression = sql.Parameter("%" + parameterStringValue + "%", sourceExpression);
                            result = sql.Like(expression, patternExpression, escapeExpression, sourceExpression);
                            break;
                        }
                    case "StartsWith":
                        if (1 != parameters.Count) {
                            throw new Exception("The used overload of System.String." + method.Name + " has no supported translation to ORACLE");
                        } else {
                            // Same evaluation and escaping as Contains, but only a trailing % is
                            // added, anchoring the match at the start.
                            parameterStringValue = base.Eval(parameters[0]).ToString();
                            escapeExpression = null;
                            if (RequiresEscape(parameterStringValue)) {
                                parameterStringValue = EscapeLikeText(parameterStringValue, '~');
                                escapeExpression = sql.Literal("~", sourceExpression);
                            }
                            patternExpression = sql.Parameter(parameterStringValue + "%", sourceExpression);
                            result = sql.Like(expression, patternExpression, escapeExpression, sourceExpression);
                            break;
                        }
                    case "EndsWith":
                        if (1 != parameters.Count) {
                            throw new Exception("The used overload of System.String." + method.Name + " has no supported translation to ORACLE");
                        } else {
                            // Same evaluation and escaping as Contains, but only a leading % is
                            // added, anchoring the match at the end.
                            parameterStringValue = base.Eval(parameters[0]).ToString();
                            escapeExpression = null;
                            if (RequiresEscape(parameterStringValue)) {
                                parameterStringValue = EscapeLikeText(parameterStringValue, '~');
                                escapeExpression = sql.Literal("~", sourceExpression);
                            }
                            patternExpression = sql.Parameter("%" + parameterStringValue, sourceExpression);
                            result = sql.Like(expression, patternExpression, escapeExpression, sourceExpression);
                            break;
                        }
                    case "IndexOf":
                        if (1 == parameters.Count) {
                            // INSTR counts from 1 and returns 0 when the text is absent, so
                            // subtracting 1 gives the 0-based index and -1 for not found. For
                            // example, hello and l give INSTR 3, then 2.
                            return sql.Subtract(sql.FunctionCall(typeof(int), "INSTR", new SqlExpression[] { expression, parameters[0] }, sourceExpression), 1);
                        } else if (2 == parameters.Count) {
                            // The start index is 0-based in .NET, so 1 is added before passing it
                            // to INSTR. The result is shifted back by 1 as in the one-argument
                            // form.
                            return sql.Subtract(sql.FunctionCall(typeof(int), "INSTR", new SqlExpression[] { expression, parameters[0], sql.Add(parameters[1], 1) }, sourceExpression), 1);
                        } else {
                            throw new Exception("The used overload of System.String." + method.Name + " has no supported translation to ORACLE");
                        }
                    case "LastIndexOf":
                        throw new Exception("The used overload of System.String." + method.Name + " has no supported translation to ORACLE");
                    case "Insert":
                        throw new Exception("The used overload of System.String." + method.Name + " has no supported translation to ORACLE");
                    case "PadLeft":
                        if (1 == parameters.Count) {
                            // LPAD pads on the left to the given width, with the optional second
                            // argument as the pad character.
                            return sql.FunctionCall(typeof(string), "LPAD", new SqlExpression[] { expression, parameters[0] }, sourceExpression);
                        } else if (2 == parameters.Count) {
                            return sql.FunctionCall(typeof(string), "LPAD", new SqlExpression[] { expression, parameters[0], parameters[1] }, sourceExpression);
                        } else {
                            throw new Exception("The used overload of System.String." + method.Name + " has no supported translation to ORACLE");
                        }
                    case "PadRight":
                        if (1 == parameters.Count) {
                            return sql.FunctionCall(typeof(string), "RPAD", new SqlExpression[] { expression, parameters[0] }, sourceExpression);
                        } else if (2 == parameters.Count) {
                            return sql.FunctionCall(typeof(string), "RPAD", new SqlExpression[] { expression, parameters[0], parameters[1] }, sourceExpression);
                        } else {
                            throw new Exception("The used overload of System.String." + method.Name + " has no supported translation to ORACLE");
                        }
                    case "Remove":
                        throw new Exception("The used overload of System.String." + method.Name + " has no supported translation to ORACLE");
                    case "Replace":
                        // Reads the first two arguments without checking the count.
                        return sql.FunctionCall(typeof(string), "REPLACE", new SqlExpression[] { expression, parameters[0], parameters[1] }, sourceExpression);
                    case "Substring":
                        if (1 == parameters.Count) {
                            // SUBSTR counts from 1, so the start index is raised by 1. For
                            // example, Substring(2, 3) becomes SUBSTR(s, 3, 3); an optional length
                            // passes through unchanged.
                            return sql.FunctionCall(typeof(string), "SUBSTR", new SqlExpression[] { expression, sql.Add(parameters[0], 1) }, sourceExpression);
                        } else if (2 == parameters.Count) {
                            return sql.FunctionCall(typeof(string), "SUBSTR", new SqlExpression[] { expression, sql.Add(parameters[0], 1), parameters[1] }, sourceExpression);
                        } else {
                            throw new Exception("The used overload of System.String." + method.Name + " has no supported translation to ORACLE");
                        }
                    case "Trim":
                        // Only the no-argument Trim is mapped; any overload with trim characters
                        // throws.
                        if (0 == parameters.Count) {
                            return sql.FunctionCall(typeof(string), "TRIM", new SqlExpression[] { expression }, sourceExpression);
                        } else {
                            throw new Exception("The used overload of System.String." + method.Name + " has no supported translation to ORACLE");
                        }
                    case "ToLower":
                        return sql.FunctionCall(typeof(string), "LOWER", new SqlExpression[] { expression }, sourceExpression);
                    case "ToUpper":
                        return sql.FunctionCall(typeof(string), "UPPER", new SqlExpression[] { expression }, sourceExpression);
                    case "get_Chars":
                        throw new Exception("The used overload of System.String." + method.Name + " has no supported translation to ORACLE");
                    case "CompareTo":
                        throw new Exception("The used overload of System.String." + method.Name + " has no supported translation to ORACLE");
                    default:
                        throw new Exception("System.String method " + method.Name + " has no supported translation to ORACLE");
                }
            } else {
                throw new Exception("System.String method " + method.Name + " has no supported translation to ORACLE");
            }
            return result;
        }
        /// <summary>
        /// Translates static string methods and returns null for any other, so VisitMethodCall can
        /// try its operator mapping next. For example, op_Equality on strings is handled there.
        /// </summary>
        private SqlExpression TranslateStringStaticMethod(SqlMethodCall methodCall, Expression sourceExpression) {
            SqlExpression result = null;
            if ("Concat" == methodCall.Method.Name) {
                // A params-style Concat delivers its values as a single client array in the first
                // argument; its items are then the pieces. Otherwise the arguments themselves are
                // the pieces.
                SqlClientArray array = methodCall.Arguments[0] as SqlClientArray;
                List<SqlExpression> parameters = array != null ? array.Expressions : methodCall.Arguments;
                // An empty list gives an empty string literal.
                if (0 == parameters.Count) {
                    result = sql.Literal("", sourceExpression);
                } else {
                    // Folds from the left, converting each piece to string first. a, b, c
                    // therefore becomes Concat(Concat(a, b), c), and a double piece goes through
                    // the TO_CHAR helper.
                    SqlExpression concatExpression = ConvertToString(parameters[0]);
                    for (int i = 1, n = parameters.Count; i < n; i++) {
                        concatExpression = sql.Concat(concatExpression, ConvertToString(parameters[i]));
                    }
                    result = concatExpression;
                }
            } else if ("Equals" == methodCall.Method.Name && 2 == methodCall.Arguments.Count) {
                // Two-argument static Equals is a plain equality test.
                result = sql.Binary(SqlNodeType.EQ, methodCall.Arguments[0], methodCall.Arguments[1]);
            } else if ("Compare" == methodCall.Method.Name && 2 == methodCall.Arguments.Count) {
                // Two-argument Compare is built by the base CreateComparison.
                result = base.CreateComparison(methodCall.Arguments[0], methodCall.Arguments[1], sourceExpression);
            }
            return result;
        }
    }
}
