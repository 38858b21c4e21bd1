// Part of the stand-in for the 2006 LINQ preview and its database layer (System.Data.DLinq),
// written from the provider's calls in Lorsafen.Data.Linq. Expression trees.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.DLinq;
using System.Reflection;
using System.Text;

namespace System.Expressions {
    public enum ExpressionType {
        Add, AddChecked, And, AndAlso, As, BitwiseAnd, BitwiseNot, BitwiseOr, BitwiseXor, Cast, Coalesce, Conditional,
        Constant, Convert, ConvertChecked, Delete, Divide, EQ, Funclet, GE, GT, Insert, Invoke, Is, Known, Lambda, LE,
        LShift, LT, MemberAccess, MemberInit, MethodCall, MethodCallVirtual, Modulo, Multiply, MultiplyChecked, NE,
        Negate, New, NewArrayInit, Not, Or, OrElse, Parameter, Quote, RShift, Subtract, SubtractChecked, Update, UserQuery
    }

    /// <summary>A node of a query tree. Nodes compare by reference.</summary>
    public abstract class Expression {
        private readonly ExpressionType _nodeType;
        private readonly Type _type;

        protected Expression(ExpressionType nodeType, Type type) {
            _nodeType = nodeType;
            _type = type;
        }

        public ExpressionType NodeType {
            get { return _nodeType; }
        }

        public Type Type {
            get { return _type; }
        }

        /// <summary>The constant's Type is the value's runtime type (object for null).</summary>
        public static ConstantExpression Constant(object value) {
            return new ConstantExpression(value, value == null ? typeof(object) : value.GetType());
        }

        public static ParameterExpression Parameter(Type type, string name) {
            return new ParameterExpression(type, name);
        }

        public static BinaryExpression EQ(Expression left, Expression right) { return Compare(ExpressionType.EQ, left, right); }
        public static BinaryExpression NE(Expression left, Expression right) { return Compare(ExpressionType.NE, left, right); }
        public static BinaryExpression LT(Expression left, Expression right) { return Compare(ExpressionType.LT, left, right); }
        public static BinaryExpression LE(Expression left, Expression right) { return Compare(ExpressionType.LE, left, right); }
        public static BinaryExpression GT(Expression left, Expression right) { return Compare(ExpressionType.GT, left, right); }
        public static BinaryExpression GE(Expression left, Expression right) { return Compare(ExpressionType.GE, left, right); }
        public static BinaryExpression AndAlso(Expression left, Expression right) { return Compare(ExpressionType.AndAlso, left, right); }
        public static BinaryExpression OrElse(Expression left, Expression right) { return Compare(ExpressionType.OrElse, left, right); }

        private static BinaryExpression Compare(ExpressionType nodeType, Expression left, Expression right) {
            if (left == null) throw new ArgumentNullException("left");
            if (right == null) throw new ArgumentNullException("right");
            return new BinaryExpression(nodeType, left, right, typeof(bool));
        }

        public static UnaryExpression Not(Expression operand) {
            if (operand == null) throw new ArgumentNullException("operand");
            return new UnaryExpression(ExpressionType.Not, operand, operand.Type);
        }

        public static UnaryExpression Cast(Expression expression, Type type) {
            if (expression == null) throw new ArgumentNullException("expression");
            if (type == null) throw new ArgumentNullException("type");
            return new UnaryExpression(ExpressionType.Cast, expression, type);
        }

        public static MemberExpression Field(Expression expression, FieldInfo field) {
            if (field == null) throw new ArgumentNullException("field");
            return new MemberExpression(expression, field);
        }

        public static MemberExpression Property(Expression expression, PropertyInfo property) {
            if (property == null) throw new ArgumentNullException("property");
            return new MemberExpression(expression, property);
        }

        /// <summary>A call of a static method (instance null) or of an instance method.</summary>
        public static MethodCallExpression Call(MethodInfo method, Expression instance, params Expression[] parameters) {
            if (method == null) throw new ArgumentNullException("method");
            if (method.IsStatic != (instance == null)) throw new ArgumentException("Static methods take no instance, instance methods need one.", "instance");
            ExpressionType nodeType = (!method.IsStatic && method.IsVirtual) ? ExpressionType.MethodCallVirtual : ExpressionType.MethodCall;
            return new MethodCallExpression(nodeType, method, instance, parameters);
        }

        public static NewExpression New(ConstructorInfo constructor, params Expression[] args) {
            if (constructor == null) throw new ArgumentNullException("constructor");
            return new NewExpression(constructor, args);
        }

        /// <summary>Construction through the type's parameterless constructor.</summary>
        public static NewExpression New(Type type) {
            ConstructorInfo ctor = type.GetConstructor(Type.EmptyTypes);
            if (ctor == null) throw new ArgumentException("Type has no parameterless constructor: " + type, "type");
            return new NewExpression(ctor, null);
        }

        public static MemberInitExpression MemberInit(NewExpression newExpression, params Binding[] bindings) {
            if (newExpression == null) throw new ArgumentNullException("newExpression");
            return new MemberInitExpression(newExpression, bindings);
        }

        public static MemberAssignment Bind(MemberInfo member, Expression expression) {
            return new MemberAssignment(member, expression);
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            Write(sb);
            return sb.ToString();
        }

        internal virtual void Write(StringBuilder sb) {
            sb.Append(NodeType);
        }

        internal static void WriteList<T>(StringBuilder sb, IEnumerable<T> items) where T : Expression {
            string sep = "";
            foreach (T e in items) {
                sb.Append(sep);
                if (e == null) sb.Append("null"); else e.Write(sb);
                sep = ", ";
            }
        }

        internal static ReadOnlyCollection<T> ToCollection<T>(IEnumerable<T> items) {
            return new ReadOnlyCollection<T>(items == null ? new List<T>() : new List<T>(items));
        }
    }

    public class BinaryExpression : Expression {
        private readonly Expression _left;
        private readonly Expression _right;

        public BinaryExpression(ExpressionType nodeType, Expression left, Expression right, Type type) : base(nodeType, type) {
            _left = left;
            _right = right;
        }

        public Expression Left { get { return _left; } }
        public Expression Right { get { return _right; } }

        internal override void Write(StringBuilder sb) {
            sb.Append('(');
            _left.Write(sb);
            sb.Append(' ').Append(NodeType).Append(' ');
            _right.Write(sb);
            sb.Append(')');
        }
    }

    public class UnaryExpression : Expression {
        private readonly Expression _operand;

        public UnaryExpression(ExpressionType nodeType, Expression operand, Type type) : base(nodeType, type) {
            _operand = operand;
        }

        public Expression Operand { get { return _operand; } }

        internal override void Write(StringBuilder sb) {
            sb.Append(NodeType).Append('(');
            _operand.Write(sb);
            if (NodeType == ExpressionType.Cast || NodeType == ExpressionType.Convert || NodeType == ExpressionType.As) {
                sb.Append(", ").Append(Type.Name);
            }
            sb.Append(')');
        }
    }

    public class ConstantExpression : Expression {
        private readonly object _value;

        public ConstantExpression(object value, Type type) : base(ExpressionType.Constant, type) {
            _value = value;
        }

        public object Value { get { return _value; } }

        internal override void Write(StringBuilder sb) {
            ITable table = _value as ITable;
            if (_value == null) sb.Append("null");
            else if (table != null) sb.Append("Table(").Append(table.RowType.Name).Append(')');
            else if (_value is string) sb.Append('"').Append(_value).Append('"');
            else sb.Append(_value);
        }
    }

    public class ParameterExpression : Expression {
        private readonly string _name;

        public ParameterExpression(Type type, string name) : base(ExpressionType.Parameter, type) {
            _name = name;
        }

        public string Name { get { return _name; } }

        internal override void Write(StringBuilder sb) {
            sb.Append(_name);
        }
    }

    /// <summary>Its Type is the Func delegate type of its parameters and body.</summary>
    public class LambdaExpression : Expression {
        private static readonly Type[] Funcs = { typeof(Func<>), typeof(Func<,>), typeof(Func<,,>), typeof(Func<,,,>), typeof(Func<,,,,>) };
        private readonly Expression _body;
        private readonly ReadOnlyCollection<ParameterExpression> _parameters;

        public LambdaExpression(Expression body, IEnumerable<ParameterExpression> parameters)
            : this(body, ToCollection(parameters)) {
        }

        private LambdaExpression(Expression body, ReadOnlyCollection<ParameterExpression> parameters)
            : base(ExpressionType.Lambda, GetFuncType(body, parameters)) {
            _body = body;
            _parameters = parameters;
        }

        public Expression Body { get { return _body; } }
        public ReadOnlyCollection<ParameterExpression> Parameters { get { return _parameters; } }

        private static Type GetFuncType(Expression body, ReadOnlyCollection<ParameterExpression> parameters) {
            if (body == null) throw new ArgumentNullException("body");
            if (parameters.Count >= Funcs.Length) throw new ArgumentException("Too many lambda parameters.", "parameters");
            Type[] args = new Type[parameters.Count + 1];
            for (int i = 0; i < parameters.Count; i++) {
                args[i] = parameters[i].Type;
            }
            args[parameters.Count] = body.Type;
            return Funcs[parameters.Count].MakeGenericType(args);
        }

        internal override void Write(StringBuilder sb) {
            if (_parameters.Count == 1) {
                _parameters[0].Write(sb);
            }
            else {
                sb.Append('(');
                WriteList(sb, _parameters);
                sb.Append(')');
            }
            sb.Append(" => ");
            _body.Write(sb);
        }
    }

    public class MemberExpression : Expression {
        private readonly Expression _expression;
        private readonly MemberInfo _member;

        /// <summary>Access of a field or property; expression is null for a static member.</summary>
        public MemberExpression(Expression expression, MemberInfo member) : base(ExpressionType.MemberAccess, GetMemberType(member)) {
            _expression = expression;
            _member = member;
        }

        public Expression Expression { get { return _expression; } }
        public MemberInfo Member { get { return _member; } }

        internal static Type GetMemberType(MemberInfo member) {
            FieldInfo f = member as FieldInfo;
            if (f != null) return f.FieldType;
            PropertyInfo p = member as PropertyInfo;
            if (p != null) return p.PropertyType;
            throw new ArgumentException("Member must be a field or a property: " + member, "member");
        }

        internal override void Write(StringBuilder sb) {
            if (_expression != null) _expression.Write(sb); else sb.Append(_member.DeclaringType.Name);
            sb.Append('.').Append(_member.Name);
        }
    }

    public class MethodCallExpression : Expression {
        private readonly MethodInfo _method;
        private readonly Expression _object;
        private readonly ReadOnlyCollection<Expression> _parameters;

        public MethodCallExpression(ExpressionType nodeType, MethodInfo method, Expression obj, IEnumerable<Expression> parameters)
            : base(nodeType, method.ReturnType) {
            _method = method;
            _object = obj;
            _parameters = ToCollection(parameters);
        }

        public MethodInfo Method { get { return _method; } }
        /// <summary>The instance; null for a static method.</summary>
        public Expression Object { get { return _object; } }
        public ReadOnlyCollection<Expression> Parameters { get { return _parameters; } }

        internal override void Write(StringBuilder sb) {
            if (_object != null) _object.Write(sb); else sb.Append(_method.DeclaringType.Name);
            sb.Append('.').Append(_method.Name).Append('(');
            WriteList(sb, _parameters);
            sb.Append(')');
        }
    }

    public class NewExpression : Expression {
        private readonly ConstructorInfo _constructor;
        private readonly ReadOnlyCollection<Expression> _args;

        public NewExpression(ConstructorInfo constructor, IEnumerable<Expression> args) : base(ExpressionType.New, constructor.DeclaringType) {
            _constructor = constructor;
            _args = ToCollection(args);
        }

        public ConstructorInfo Constructor { get { return _constructor; } }
        public ReadOnlyCollection<Expression> Args { get { return _args; } }

        internal override void Write(StringBuilder sb) {
            sb.Append("new ").Append(Type.Name).Append('(');
            WriteList(sb, _args);
            sb.Append(')');
        }
    }

    public enum BindingType {
        MemberAssignment
    }

    public abstract class Binding {
        private readonly BindingType _bindingType;

        protected Binding(BindingType bindingType) {
            _bindingType = bindingType;
        }

        public BindingType BindingType { get { return _bindingType; } }
    }

    public class MemberAssignment : Binding {
        private readonly MemberInfo _member;
        private readonly Expression _expression;

        public MemberAssignment(MemberInfo member, Expression expression) : base(BindingType.MemberAssignment) {
            if (member == null) throw new ArgumentNullException("member");
            if (expression == null) throw new ArgumentNullException("expression");
            _member = member;
            _expression = expression;
        }

        public MemberInfo Member { get { return _member; } }
        public Expression Expression { get { return _expression; } }
    }

    public class MemberInitExpression : Expression {
        private readonly NewExpression _newExpression;
        private readonly ReadOnlyCollection<Binding> _bindings;

        public MemberInitExpression(NewExpression newExpression, IEnumerable<Binding> bindings) : base(ExpressionType.MemberInit, newExpression.Type) {
            _newExpression = newExpression;
            _bindings = ToCollection(bindings);
        }

        public NewExpression NewExpression { get { return _newExpression; } }
        public ReadOnlyCollection<Binding> Bindings { get { return _bindings; } }

        internal override void Write(StringBuilder sb) {
            _newExpression.Write(sb);
            sb.Append(" {");
            string sep = "";
            foreach (Binding b in _bindings) {
                MemberAssignment ma = b as MemberAssignment;
                sb.Append(sep);
                if (ma != null) {
                    sb.Append(ma.Member.Name).Append(" = ");
                    ma.Expression.Write(sb);
                }
                else {
                    sb.Append(b.BindingType);
                }
                sep = ", ";
            }
            sb.Append('}');
        }
    }

    public class NewArrayExpression : Expression {
        private readonly ReadOnlyCollection<Expression> _expressions;

        /// <summary>type is the array type, e.g. typeof(Delegate[]).</summary>
        public NewArrayExpression(Type type, IEnumerable<Expression> expressions) : base(ExpressionType.NewArrayInit, type) {
            _expressions = ToCollection(expressions);
        }

        public ReadOnlyCollection<Expression> Expressions { get { return _expressions; } }
    }

    public class ConditionalExpression : Expression {
        private readonly Expression _test;
        private readonly Expression _ifTrue;
        private readonly Expression _ifFalse;

        public ConditionalExpression(Expression test, Expression ifTrue, Expression ifFalse) : base(ExpressionType.Conditional, ifTrue.Type) {
            _test = test;
            _ifTrue = ifTrue;
            _ifFalse = ifFalse;
        }

        public Expression Test { get { return _test; } }
        public Expression IfTrue { get { return _ifTrue; } }
        public Expression IfFalse { get { return _ifFalse; } }
    }

    public class InvocationExpression : Expression {
        private readonly LambdaExpression _expression;
        private readonly ReadOnlyCollection<Expression> _args;

        public InvocationExpression(LambdaExpression expression, IEnumerable<Expression> args) : base(ExpressionType.Invoke, expression.Body.Type) {
            _expression = expression;
            _args = ToCollection(args);
        }

        public LambdaExpression Expression { get { return _expression; } }
        public ReadOnlyCollection<Expression> Args { get { return _args; } }
    }

    public class TypeBinaryExpression : Expression {
        private readonly Expression _expression;
        private readonly Type _typeOperand;

        public TypeBinaryExpression(Expression expression, Type typeOperand) : base(ExpressionType.Is, typeof(bool)) {
            _expression = expression;
            _typeOperand = typeOperand;
        }

        public Expression Expression { get { return _expression; } }
        public Type TypeOperand { get { return _typeOperand; } }
    }
}
