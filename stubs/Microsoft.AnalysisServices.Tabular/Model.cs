// Stand-in for the Tabular Object Model (Microsoft.AnalysisServices.Tabular), which no registry serves.
// A plain object model holding only the types and members the editor reads; it has no data of its own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AnalysisServices.Tabular
{
    /// <summary>
    /// The members here are numbered from 0 upward; in the Tabular Object Model ColumnType starts
    /// at 1 (Data is 1, RowNumber is 3), so numeric casts give different values.
    /// </summary>
    public enum ColumnType { Data, Calculated, RowNumber, CalculatedTableColumn }

    public enum DataType { Automatic, String, Int64, Double, DateTime, Decimal, Boolean, Binary, Unknown, Variant }

    public enum ObjectType { Model, Table, Column, Measure, Relationship, KPI }

    /// <summary>Objects of one kind under a parent, found by name case-insensitively.</summary>
    public class NamedCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        private readonly Func<T, string> getName;
        private readonly Action<T> adopt;

        internal NamedCollection(Func<T, string> getName, Action<T> adopt)
        {
            this.getName = getName;
            this.adopt = adopt;
        }

        public int Count => items.Count;

        public void Add(T item)
        {
            adopt(item);
            items.Add(item);
        }

        public bool Remove(T item) => items.Remove(item);

        /// <summary>The object with this name, or null when there is none.</summary>
        public T Find(string name) => items.FirstOrDefault(i => string.Equals(getName(i), name, StringComparison.OrdinalIgnoreCase));

        public bool ContainsName(string name) => Find(name) != null;

        public T this[string name] => Find(name) ?? throw new KeyNotFoundException(name);

        public T this[int index] => items[index];

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class Model
    {
        public Model()
        {
            Tables = new NamedCollection<Table>(t => t.Name, t => t.Model = this);
            Relationships = new NamedCollection<Relationship>(r => r.Name, r => { });
        }

        public string Name { get; set; }
        public NamedCollection<Table> Tables { get; }
        public NamedCollection<Relationship> Relationships { get; }
    }

    public class Table
    {
        public Table()
        {
            Columns = new NamedCollection<Column>(c => c.Name, c => c.Table = this);
            Measures = new NamedCollection<Measure>(m => m.Name, m => m.Table = this);
        }

        public string Name { get; set; }
        public Model Model { get; internal set; }
        public NamedCollection<Column> Columns { get; }
        public NamedCollection<Measure> Measures { get; }
    }

    public class Column
    {
        public string Name { get; set; }
        public Table Table { get; internal set; }
        public virtual ColumnType Type { get; set; } = ColumnType.Data;
        public DataType DataType { get; set; } = DataType.String;
    }

    public class CalculatedColumn : Column
    {
        /// <summary>
        /// Assignments are silently ignored in this stub, while in the Tabular Object Model
        /// Column.Type has no setter at all and a CalculatedColumn always reports Calculated.
        /// </summary>
        public override ColumnType Type { get => ColumnType.Calculated; set { } }
        public string Expression { get; set; }
    }

    public class Measure
    {
        private KPI kpi;

        public string Name { get; set; }
        public Table Table { get; internal set; }
        public string Expression { get; set; } = "";

        /// <summary>Null when the measure has no KPI.</summary>
        public KPI KPI
        {
            get => kpi;
            set { kpi = value; if (value != null) value.Measure = this; }
        }
    }

    public class KPI
    {
        public Measure Measure { get; internal set; }
        public string StatusExpression { get; set; }
        public string TrendExpression { get; set; }
        public string TargetExpression { get; set; }
    }

    /// <summary>Row-level security: the filter a role puts on one table.</summary>
    public class TablePermission
    {
        public Table Table { get; set; }
        public string FilterExpression { get; set; }
    }

    public abstract class Relationship
    {
        public string Name { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>A many-to-one relationship from FromColumn (the many side) to ToColumn.</summary>
    public class SingleColumnRelationship : Relationship
    {
        public Column FromColumn { get; set; }
        public Column ToColumn { get; set; }
        public Table FromTable => FromColumn?.Table;
        public Table ToTable => ToColumn?.Table;
    }
}
