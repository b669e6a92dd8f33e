/*
 * Holds a two-dimensional numeric matrix and, optionally, a parallel object array for cells that
 * mix numbers and text. Data always exists and is what the indexer and the arithmetic operators
 * use. MixedData, when present, takes precedence in GetCell and ToString. Add, Subtract and both
 * Multiply overloads build fresh numeric-only results from Data, so no mixed cells carry over into
 * them. Text output is a bracketed list for a single row and a list of bracketed rows otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using PelviZo.Core.Document;

namespace PelviZo.Core.Formula
{
    /// <summary>
    /// 매트릭스 값 클래스
    /// </summary>
    public class MatrixValue
    {
        /// <summary>
        /// 숫자 전용 데이터 (항상 존재, 섞임 분기 없이 안전하게 사용)
        /// </summary>
        public double[,] Data { get; }

        /// <summary>
        /// Both dimensions come from Data, which every constructor fills, so they are valid even
        /// when MixedData is set.
        /// </summary>
        public int Rows => Data.GetLength(0);
        public int Columns => Data.GetLength(1);

        /// <summary>
        /// 혼합 데이터 (nullable, 숫자+문자 혼합 시에만 존재)
        /// </summary>
        public object[,] MixedData { get; private set; }

        /// <summary>
        /// 문자 혼합 데이터 유무
        /// </summary>
        public bool HasMixedData => MixedData != null;

        /// <summary>
        /// The given array itself is kept, not a copy, so later changes to it show through this
        /// matrix.
        /// </summary>
        public MatrixValue(double[,] data)
        {
            Data = data;
        }

        public MatrixValue(int rows, int cols)
        {
            Data = new double[rows, cols];
        }

        /// <summary>
        /// 숫자/문자 혼합 데이터 생성자
        /// </summary>
        public MatrixValue(object[,] mixedData)
        {
            // Any cell that is not a boxed double becomes 0 in Data. For example, {1.0, "a"} gives
            // Data {1, 0}, and a boxed int also becomes 0.
            MixedData = mixedData;
            int r = mixedData.GetLength(0);
            int c = mixedData.GetLength(1);
            Data = new double[r, c];
            for (int i = 0; i < r; i++)
                for (int j = 0; j < c; j++)
                    Data[i, j] = mixedData[i, j] is double d ? d : 0;
        }

        /// <summary>
        /// Reads and writes Data only. When MixedData exists, a write here is not reflected by
        /// GetCell or ToString.
        /// </summary>
        public double this[int row, int col]
        {
            get => Data[row, col];
            set => Data[row, col] = value;
        }

        /// <summary>
        /// 셀 값 조회 (MixedData 우선, 없으면 Data의 double 값)
        /// </summary>
        public object GetCell(int row, int col)
        {
            if (MixedData != null)
                return MixedData[row, col];
            // Without mixed data, the double is returned boxed as an object.
            return Data[row, col]; // double (박싱)
        }

        /// <summary>
        /// 혼합 셀에 값 설정 (double이면 Data에도 기록)
        /// MixedData 미존재 시 Data 배열을 복사하여 MixedData를 새로 생성
        /// </summary>
        public void SetMixedCell(int row, int col, object value)
        {
            // The first mixed write copies every Data value, boxed, into a new MixedData, so the
            // cells already set keep showing.
            if (MixedData == null)
            {
                MixedData = new object[Rows, Columns];
                for (int i = 0; i < Rows; i++)
                    for (int j = 0; j < Columns; j++)
                        MixedData[i, j] = Data[i, j];
            }
            MixedData[row, col] = value;
            // A non-double value leaves the previous number in Data at that cell.
            if (value is double d)
                Data[row, col] = d;
        }

        public override string ToString()
        {
            // Defaults to the Auto number mode with 2 decimal places.
            return ToString(NumberFormatMode.Auto, 2);
        }

        public string ToString(NumberFormatMode mode, int decimalPlaces)
        {
            if (MixedData != null)
                return FormatMixed(mode, decimalPlaces);

            // A single row prints flat, such as [1, 2, 3], while a 2x2 matrix prints as [[1, 2],
            // [3, 4]], with each number formatted by PageSettings.FormatNumber.
            if (Rows == 1)
            {
                var values = new List<string>();
                for (int j = 0; j < Columns; j++)
                    values.Add(PageSettings.FormatNumber(Data[0, j], mode, decimalPlaces));
                return "[" + string.Join(", ", values) + "]";
            }

            var rows = new List<string>();
            for (int i = 0; i < Rows; i++)
            {
                var values = new List<string>();
                for (int j = 0; j < Columns; j++)
                    values.Add(PageSettings.FormatNumber(Data[i, j], mode, decimalPlaces));
                rows.Add("[" + string.Join(", ", values) + "]");
            }
            return "[" + string.Join(", ", rows) + "]";
        }

        private string FormatMixed(NumberFormatMode mode, int decimalPlaces)
        {
            // Strings are wrapped in single quotes, other non-null objects use their own ToString,
            // and a null cell prints as "?".
            string FormatCell(object cell) => cell switch
            {
                string s => $"'{s}'",
                double d => PageSettings.FormatNumber(d, mode, decimalPlaces),
                _ => cell?.ToString() ?? "?"
            };

            if (Rows == 1)
            {
                var parts = new List<string>();
                for (int j = 0; j < Columns; j++)
                    parts.Add(FormatCell(MixedData[0, j]));
                return "[" + string.Join(", ", parts) + "]";
            }

            var rows = new List<string>();
            for (int i = 0; i < Rows; i++)
            {
                var cells = new List<string>();
                for (int j = 0; j < Columns; j++)
                    cells.Add(FormatCell(MixedData[i, j]));
                rows.Add("[" + string.Join(", ", cells) + "]");
            }
            return "[" + string.Join(", ", rows) + "]";
        }

        // 사칙연산
        public static MatrixValue Add(MatrixValue a, MatrixValue b)
        {
            // Element-wise; both operands must have identical shapes, or a FormulaException is
            // thrown.
            if (a.Rows != b.Rows || a.Columns != b.Columns)
                throw new FormulaException("Matrix dimensions must match for addition");

            var result = new MatrixValue(a.Rows, a.Columns);
            for (int i = 0; i < a.Rows; i++)
                for (int j = 0; j < a.Columns; j++)
                    result[i, j] = a[i, j] + b[i, j];
            return result;
        }

        public static MatrixValue Subtract(MatrixValue a, MatrixValue b)
        {
            if (a.Rows != b.Rows || a.Columns != b.Columns)
                throw new FormulaException("Matrix dimensions must match for subtraction");

            var result = new MatrixValue(a.Rows, a.Columns);
            for (int i = 0; i < a.Rows; i++)
                for (int j = 0; j < a.Columns; j++)
                    result[i, j] = a[i, j] - b[i, j];
            return result;
        }

        public static MatrixValue Multiply(MatrixValue a, MatrixValue b)
        {
            // Inner dimensions must agree: a 2x3 times a 3x4 gives a 2x4, where each cell is the
            // dot product of a row of a and a column of b.
            if (a.Columns != b.Rows)
                throw new FormulaException($"Matrix dimensions incompatible for multiplication: {a.Rows}x{a.Columns} * {b.Rows}x{b.Columns}");

            var result = new MatrixValue(a.Rows, b.Columns);
            for (int i = 0; i < a.Rows; i++)
                for (int j = 0; j < b.Columns; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < a.Columns; k++)
                        sum += a[i, k] * b[k, j];
                    result[i, j] = sum;
                }
            return result;
        }

        public static MatrixValue Multiply(MatrixValue m, double scalar)
        {
            // Scales every element; the input matrix is left unchanged.
            var result = new MatrixValue(m.Rows, m.Columns);
            for (int i = 0; i < m.Rows; i++)
                for (int j = 0; j < m.Columns; j++)
                    result[i, j] = m[i, j] * scalar;
            return result;
        }
    }
}
