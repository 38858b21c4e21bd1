// Part of the stand-in for the 2006 LINQ preview and its database layer (System.Data.DLinq),
// written from the provider's calls in Lorsafen.Data.Linq. The database's own nodes of
// query trees: insert, update and delete commands, user SQL, client values, translated nodes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.DLinq.ProviderBase;
using System.Expressions;

namespace System.Data.DLinq.Expressions {
    /// <summary>
    /// Inserts item into the table of sequence (a constant holding a Table). item is a
    /// MemberInitExpression with a parameterless constructor. result (may be null) projects the
    /// inserted row read back; the command's Type is then IEnumerable of its body type, else void.
    /// </summary>
    public class InsertCommand : Expression {
        private readonly Expression _sequence;
        private readonly Expression _item;
        private readonly LambdaExpression _result;

        public InsertCommand(Expression sequence, Expression item, LambdaExpression result)
            : base(ExpressionType.Insert, result == null ? typeof(void) : typeof(IEnumerable<>).MakeGenericType(result.Body.Type)) {
            if (sequence == null) throw new ArgumentNullException("sequence");
            if (item == null) throw new ArgumentNullException("item");
            _sequence = sequence;
            _item = item;
            _result = result;
        }

        public Expression Sequence { get { return _sequence; } }
        public Expression Item { get { return _item; } }
        public LambdaExpression Result { get { return _result; } }
    }

    /// <summary>
    /// Sets the assignments' members on the rows of sequence that pass check (may be null). The
    /// assignments' expressions may use check's parameter. With a result (may be null) the rows of
    /// sequence are read back afterwards, and the Type is IEnumerable of sequence's element type.
    /// </summary>
    public class UpdateCommand : Expression {
        private readonly Expression _sequence;
        private readonly LambdaExpression _check;
        private readonly ReadOnlyCollection<MemberAssignment> _assignments;
        private readonly LambdaExpression _result;

        public UpdateCommand(Expression sequence, LambdaExpression check, IEnumerable<MemberAssignment> assignments, LambdaExpression result)
            : base(ExpressionType.Update, result == null ? typeof(void) : typeof(IEnumerable<>).MakeGenericType(TypeSystem.GetElementType(sequence.Type))) {
            if (sequence == null) throw new ArgumentNullException("sequence");
            _sequence = sequence;
            _check = check;
            _assignments = new ReadOnlyCollection<MemberAssignment>(assignments == null ? new List<MemberAssignment>() : new List<MemberAssignment>(assignments));
            _result = result;
        }

        public Expression Sequence { get { return _sequence; } }
        public LambdaExpression Check { get { return _check; } }
        public ReadOnlyCollection<MemberAssignment> Assignments { get { return _assignments; } }
        public LambdaExpression Result { get { return _result; } }
    }

    /// <summary>Deletes the rows of sequence: a table, or a Where over a table.</summary>
    public class DeleteCommand : Expression {
        private readonly Expression _sequence;

        public DeleteCommand(Expression sequence) : base(ExpressionType.Delete, typeof(void)) {
            if (sequence == null) throw new ArgumentNullException("sequence");
            _sequence = sequence;
        }

        public Expression Sequence { get { return _sequence; } }
    }

    /// <summary>SQL text of the user's with its argument expressions; type is void for a command, else a sequence type.</summary>
    public class UserQueryExpression : Expression {
        private readonly string _query;
        private readonly ReadOnlyCollection<Expression> _args;

        public UserQueryExpression(string query, IEnumerable<Expression> args, Type type) : base(ExpressionType.UserQuery, type) {
            _query = query;
            _args = ToCollection(args);
        }

        public string Query { get { return _query; } }
        public ReadOnlyCollection<Expression> Args { get { return _args; } }
    }

    /// <summary>A value computed on the client when the query is translated.</summary>
    public class FuncletExpression : Expression {
        private readonly Func<object> _funclet;

        public FuncletExpression(Func<object> funclet, Type type) : base(ExpressionType.Funclet, type) {
            if (funclet == null) throw new ArgumentNullException("funclet");
            _funclet = funclet;
        }

        public Func<object> Funclet { get { return _funclet; } }
    }

    /// <summary>A part of a tree that is already translated (internal: SqlNode is).</summary>
    public class KnownExpression : Expression {
        private readonly SqlNode _node;

        internal KnownExpression(SqlNode node, Type type) : base(ExpressionType.Known, type) {
            _node = node;
        }

        internal SqlNode Node { get { return _node; } }
    }
}
