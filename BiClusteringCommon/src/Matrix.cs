namespace BiClusteringCommon
{
    using Common;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// A Matrix contains the data and biclusters if the data is synthetic else (in case of experimental data) not contain anything specific beside the name, group and the dimensions(dim1 and dim2)
    /// </summary>
    [Serializable]
    public class Matrix
    {
        /// <summary>
        /// Matrix's ID
        /// </summary>
        public Nullable<int> ID { get; private set; }

        /// <summary>
        /// Name of the Matrix
        /// </summary>
        public string name { get;  set; }

        /// <summary>
        /// Group of the Matrix
        /// </summary>
        public string group { get;  set; }

        /// <summary>
        /// First dimension of the Matrix, witch is the number of rows of the Matrix
        /// </summary>
        public int dim1 { get; private set; }

        /// <summary>
        /// Second dimension of the Matrix, witch is the number of columns of the Matrix
        /// </summary>
        public int dim2 { get; private set; }

        /// <summary>
        /// The percentage of noise added to the matrix
        /// </summary>
        public int noise { get; private set; }

        /// <summary>
        /// List of all expected biclusters from the Matrix, every entry containing the list of rows and columns that compose the bicluster
        /// </summary>
        public List<Bicluster> ExpectedBiclusters { get; private set; }

        /// <summary>
        /// List of entries representing the position of every Noise added to the Matrix
        /// </summary>
        public List<Point> Noise { get; private set; }

        /// <summary>
        /// The DataMatrix of the Matrix
        /// </summary>
        public double[,] Vmatrix { get; set; }

        public double procent { get; private set; }

        /// <summary>
        /// Constructor for the Matrix
        /// </summary>
        /// <param name="filename"> The path to the input file </param>
        /// <param name="name"> The name of the matrix </param>
        /// <param name="group"> The group of the matrix </param>
        /// <param name="Ext"> The type of the input file: TXT or BMP </param>
        public Matrix(string filename,  string name, string group, FileExtensions Ext, double procent = 0, bool WithLabels = false)
        {
            this.procent = procent;
            this.name = name;
            this.group = group;
            switch (Ext)
            {
                case FileExtensions.TXT:
                    LoadMatrixFromTXT(filename, WithLabels);
                    break;
                case FileExtensions.BMP:
                    throw new NotImplementedException("TODO :)");
            }
        }

        /// <summary>
        /// Constructor for the Matrix
        /// </summary>
        /// <param name="name"> The name of the matrix </param>
        /// <param name="group"> The group of the matrix </param>
        /// <param name="dim1"> First dimension of the Matrix, witch is the number of rows of the Matrix </param>
        /// <param name="dim2"> Second dimension of the Matrix, witch is the number of columns of the Matrix </param>
        /// <param name="noise"> The percentage of noise that will be added to the matrix </param>
        public Matrix(string name, string group, int dim1, int dim2, int noise,double procent, double Scale)
        {
            this.name = name;
            this.group = group;
            this.dim1 = dim1;
            this.dim2 = dim2;
            this.noise = noise;
            this.procent = procent;
            ExpectedBiclusters = new List<Bicluster>();
            Noise = new List<Point>();
            Vmatrix = new double[dim1, dim2];
            Random r = new Random(DateTime.UtcNow.Millisecond);
            for (int i = 0; i < dim1; ++i)
            {
                for (int j = 0; j < dim2; ++j)
                {
                    Vmatrix[i, j] = (r.NextDouble() * Scale);
                }
            }
        }

        /// <summary>
        /// Constructor for the Matrix
        /// </summary>
        /// <param name="IdMatrix"> The id of the matrix that will be created </param>
        /// <param name="name"> The name of the matrix </param>
        /// <param name="group"> The group of the matrix </param>
        /// <param name="data"> The DataMatrix of the matrix </param>
        public Matrix(Nullable<int> IdMatrix, string name, string group, double[,] data)
        {
            ID = IdMatrix;
            this.name = name;
            this.group = group;
            dim2 = data.GetLength(1);
            dim1 = data.GetLength(0);
            ExpectedBiclusters = new List<Bicluster>();
            Noise = new List<Point>();
            Vmatrix = data.Clone() as double[,];
        }

        /// <summary>
        /// Copy Constructor for the Matrix
        /// </summary>
        /// <param name="Copy"> The matrix that will be copied </param>
        public Matrix(Matrix Copy)
        {
            Noise = new List<Point>();
            Noise.AddRange(Copy.Noise);
            Vmatrix = Copy.Vmatrix.Clone() as double[,];
            this.name = Copy.name;
            this.group = Copy.group;
            this.dim1 = Copy.dim1;
            this.dim2 = Copy.dim2;
            this.noise = Copy.noise;
            this.procent = Copy.procent;
            ExpectedBiclusters = new List<Bicluster>();
            ExpectedBiclusters.AddRange(Copy.ExpectedBiclusters);
            this.ID = Copy.ID;
        }

        /// <summary>
        /// Generate a bitmap of the matrix 
        /// </summary>
        /// <param name="Path"> The path where the bitmap will be saved </param>
        /// <param name="Format"> The format of the bitmap (the normal option is ImageFormat.Png</param>
        /// <param name="WithBiclusters"> If set to true the biclusters will be painted red on the bitmap </param>
        /// <returns> Returns a bitmap of the matrix </returns>
        public Bitmap GenerateBMP(string Path, System.Drawing.Imaging.ImageFormat Format, bool WithBiclusters = false)
        {
            Bitmap bmp = GenerateBMP(WithBiclusters);
            bmp.Save(Path, Format);
            return bmp;
        }

        /// <summary>
        /// Generates a bitmap of the matrix using PNG format to save it
        /// </summary>
        /// <param name="Path"> The path where the bitmap will be saved </param>
        /// <param name="WithBiclusters"> If set to true the biclusters will be painted red on the bitmap </param>
        /// <returns> Returns a bitmap of the matrix </returns>
        public Bitmap GenerateBMP(string Path, bool WithBiclusters = false)
        {
            return GenerateBMP(Path, System.Drawing.Imaging.ImageFormat.Png, WithBiclusters);
        }

        /// <summary>
        /// Generates a in-memory bitmap of the matrix
        /// </summary>
        /// <param name="WithBiclusters"> If set to true the biclusters will be painted red on the bitmap </param>
        /// <returns> Returns a bitmap of the matrix </returns>
        public Bitmap GenerateBMP(bool WithBiclusters = false)
        {
            Bitmap bmp = new Bitmap(dim1, dim2);
            double min = DataMatrixMin();
            double shift = 0;
            if (min < 0)
            {
                shift = Math.Abs(min);
            }
            double max = DataMatrixMax() + shift;
            if (max > 0)
                for (int i = 0; i < dim1; ++i)
                {
                    for (int j = 0; j < dim2; ++j)
                    {
                        int color = (255 - (int)Math.Truncate(((this.Vmatrix[i, j] + shift) * 255) / max));
                        bmp.SetPixel(i, j, Color.FromArgb(color, color, color));
                    }
                }
            if (WithBiclusters)
            {
                for (int i = 0; i < ExpectedBiclusters.Count; ++i)
                {
                    foreach (var x in ExpectedBiclusters[i].cluster1)
                    {
                        foreach (var y in ExpectedBiclusters[i].cluster2)
                        {
                            bmp.SetPixel(x, y, Color.FromArgb(255, 0, 0));
                        }
                    }
                }
            }
            return bmp;
        }

        private void AddValueToDataMatrix(double Value)
        {
            for (int i = 0; i < dim1; ++i)
            {
                for (int j = 0; j < dim2; ++j)
                {
                    this.Vmatrix[i, j] = this.Vmatrix[i, j] + Value;
                }
            }
        }

        private double DataMatrixMin()
        {
            double min = Vmatrix[0, 0];

            foreach (var item in Vmatrix)
            {
                if (min > item)
                    min = item;
            }
            return min;
        }

        /// <summary>
        /// Returns the maximum value of the Matrix
        /// </summary>
        public double DataMatrixMax()
        {
            double max = Vmatrix[0, 0];

            foreach (var item in Vmatrix)
            {
                if (max < item)
                    max = item;
            }
            return max;
        }

        /// <summary>
        /// Generates the noise positions for the matrix
        /// </summary>
        /// <param name="percentage"> The percentage of added noise </param>
        /// <param name="NoiseInBicluster"> If set to true the noise will be added in the positions in the matrix that overlap other biclusters </param>
        public void GenerateNoise(int percentage, bool NoiseInBicluster, double NoiseMaxValue)
        {
            if (percentage > 100)
            {
                percentage = 100;
            }
            noise = percentage;
            Random r = new Random(DateTime.Now.Millisecond);
            Double NoNoiseMatrixArea = dim1 * dim2;
            if (!NoiseInBicluster)
            {
                NoNoiseMatrixArea -= ComputeBiclusterSurfaceArea();
            }
            long noisePositions = (long)Math.Truncate(NoNoiseMatrixArea * ((double)noise / 100.0));
            List<Point> ValidLocations = new List<Point>();
            for (int i = 0; i < dim1; ++i)
            {
                for (int j = 0; j < dim2; ++j)
                {
                    ValidLocations.Add(new Point(i, j));
                }
            }
            for (long i = 0; i < noisePositions && ValidLocations.Count > 0; )
            {
                int index = r.Next(0, ValidLocations.Count);
                Point loc = ValidLocations[index];
                ValidLocations.RemoveAt(index);
                if (!NoiseInBicluster && PointInBicluster(loc))
                {
                    continue;
                }
                Noise.Add(loc);
                ++i;
            }
        }

        public void GenerateNoiseInBiclusters(int percentage, double Scale)
        {
            Random r = new Random(DateTime.Now.Millisecond);
            noise = percentage;
            foreach (var bicluster in ExpectedBiclusters)
            {
                long noisePositions = (long)Math.Truncate((bicluster.cluster2.Count * bicluster.cluster1.Count) * ((double)noise / 100.0));
                List<Point> ValidLocations = new List<Point>();
                foreach (var x in bicluster.cluster1)
                {
                    foreach(var y in bicluster.cluster2)
                    {
                        ValidLocations.Add(new Point(x, y));
                    }
                }
                for (long i = 0; i < noisePositions && ValidLocations.Count > 0; ++i)
                {
                    int index = r.Next(0, ValidLocations.Count);
                    Point loc = ValidLocations[index];
                    ValidLocations.RemoveAt(index);
                    Noise.Add(loc);
                }
                foreach (var item in Noise)
                {
                    Vmatrix[item.X, item.Y] = (r.NextDouble() * Scale);
                }
            }
        }

        /// <summary>
        /// Computes the surface area covered by the expected Biclusters 
        /// </summary>
        /// <returns> Returns an double that contains the computed surface area </returns>
        public double ComputeBiclusterSurfaceArea()
        {
            double areaValue = 0;
            foreach (var bicluster in ExpectedBiclusters)
            {
                areaValue += (bicluster.cluster1.Count * bicluster.cluster2.Count);
            }
            return areaValue;
        }

        /// <summary>
        /// Generates the new values of the noise positions in the matrix
        /// </summary>
        /// <param name="NoiseMaxValue"> The max value for the noise </param>
        public void GenerateNoiseValues(double NoiseMaxValue)
        {
            Random r = new Random(DateTime.Now.Millisecond);
            for (int i = 0; i < Noise.Count; ++i)
            {
                Vmatrix[Noise[i].X, Noise[i].Y] = (NoiseMaxValue * r.NextDouble());
            }
        }

        /// <summary>
        /// Determine if a point is contained in any bicluster
        /// </summary>
        /// <param name="point"> The point to be checked </param>
        /// <returns> It returns true if the point is contained in any bicluster, false otherwise </returns>
        public bool PointInBicluster(Point point)
        {
            foreach (var bicluster in ExpectedBiclusters)
            {
                if (bicluster.cluster1.Contains(point.X) && bicluster.cluster2.Contains(point.Y))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads the matrix from TXT
        /// </summary>
        private void LoadMatrixFromTXT(string filename, bool WithLabels)
        {
            ExpectedBiclusters = new List<Bicluster>();
            Noise = new List<Point>();
            noise = 0;
            List<string[]> matrix = new List<string[]>();
            List<string[]> biclusterLines = new List<string[]>();
            int? NBiclusters = null;
            using (StreamReader sr = new StreamReader(filename))
            {
                bool NameLine = true;
                while (!sr.EndOfStream)
                {
                    string[] auxLine = sr.ReadLine().Split(new char[] { '\t' });
                    if (NameLine)
                    {
                        int biclusterCount = 0;
                        double d;
                        // The header of SaveMatrixinTextFile (bicluster count, name, group), not three numbers of a data row
                        if (auxLine.Length == 3 && int.TryParse(auxLine[0], out biclusterCount) && !(double.TryParse(auxLine[1], out d) && double.TryParse(auxLine[2], out d)))
                        {
                            name = auxLine[1];
                            group = auxLine[2];
                            NBiclusters = biclusterCount;
                        }
                    }
                    if (NameLine && NBiclusters != null)
                    {
                        NameLine = false;
                        continue;
                    }
                    if (biclusterLines.Count < NBiclusters)
                        biclusterLines.Add(auxLine);
                    else
                        matrix.Add(auxLine);
                    NameLine = false;
                }
            }
            #region Load values
            int labelOffset = 0;
            if (WithLabels)
                labelOffset = 1;
            dim1 = matrix.Count;
            dim2 = matrix[0].Length;
            this.Vmatrix = new double[dim1 - labelOffset, dim2 - labelOffset];
            for (int x = labelOffset; x < dim1; ++x)
            {
                for (int y = labelOffset; y < dim2; ++y)
                {
                    this.Vmatrix[x - labelOffset, y - labelOffset] = Utils.ParseDouble(matrix[x][y]);
                }
            }
            dim1 -= labelOffset;
            dim2 -= labelOffset;
            #endregion
            #region Init biclusters
            if (NBiclusters != null)
            {
                for (int k = 0; k < NBiclusters; ++k)
                {
                    // A bicluster line: the count of rows, the rows, the count of columns, the columns
                    int[] bic = Array.ConvertAll(biclusterLines[k], int.Parse);
                    ExpectedBiclusters.Add(new Bicluster(null, bic.Skip(1).Take(bic[0]).ToArray(), bic.Skip(bic[0] + 2).Take(bic[bic[0] + 1]).ToArray(), null, null));
                }
            }
            #endregion
        }

        /// <summary>
        /// Generates the values of the biclusters
        /// </summary>
        public void GenerateConstantValues(double Value)
        {
            foreach (var bicluster in this.ExpectedBiclusters)
            {
                for (int index_1 = 0; index_1 < bicluster.cluster1.Count; ++index_1)
                {
                    for (int index_2 = 0; index_2 < bicluster.cluster2.Count; ++index_2)
                    {
                        this.Vmatrix[bicluster.cluster1[index_1], bicluster.cluster2[index_2]] = Value;
                    }
                }
            }
        }

        public void GenerateScaledValues(double[] values)
        {
            int k = 0;
            foreach (var bicluster in this.ExpectedBiclusters)
            {
                for (int index_1 = 0; index_1 < bicluster.cluster1.Count; ++index_1)
                {
                    k = 0;
                    for (int index_2 = 0; index_2 < bicluster.cluster2.Count; ++index_2)
                    {
                        if (k == values.Length)
                        {
                            k = 0;
                        }
                        this.Vmatrix[bicluster.cluster1[index_1], bicluster.cluster2[index_2]] *= values[k];
                        ++k;
                    }
                }
            }
        }

        public void GeneratePlaidValues()
        {
            int x = 1;
            foreach (var bicluster in this.ExpectedBiclusters)
            {
                for (int index_1 = 0; index_1 < bicluster.cluster1.Count; ++index_1)
                {
                    for (int index_2 = 0; index_2 < bicluster.cluster2.Count; ++index_2)
                    {
                        this.Vmatrix[bicluster.cluster1[index_1], bicluster.cluster2[index_2]] += index_1 + index_2 + x;
                    }
                }
                ++x;
            }
        }

        public void GenerateScaledShiftValues(double[] ShiftValues, double[] ScaleValues)
        {
            int k = 0;
            foreach (var bicluster in this.ExpectedBiclusters)
            {
                for (int index_1 = 0; index_1 < bicluster.cluster1.Count; ++index_1)
                {
                    k = 0;
                    for (int index_2 = 0; index_2 < bicluster.cluster2.Count; ++index_2)
                    {
                        if (k == ShiftValues.Length)
                        {
                            k = 0;
                        }
                        this.Vmatrix[bicluster.cluster1[index_1], bicluster.cluster2[index_2]] *= ScaleValues[k];
                        this.Vmatrix[bicluster.cluster1[index_1], bicluster.cluster2[index_2]] += ShiftValues[k];
                        ++k;
                    }
                }
            }
        }


        public void GenerateShiftValues(double[] values)
        {
            int k = 0;
            foreach (var bicluster in this.ExpectedBiclusters)
            {
                for (int index_1 = 0; index_1 < bicluster.cluster1.Count; ++index_1)
                {
                    k = 0;
                    for (int index_2 = 0; index_2 < bicluster.cluster2.Count; ++index_2)
                    {
                        if (k == values.Length)
                        {
                            k = 0;
                        }
                        this.Vmatrix[bicluster.cluster1[index_1], bicluster.cluster2[index_2]] += values[k];
                        ++k;
                    }
                }
            }
        }

        public void GenerateConstantValuesOnColumns(double[] values)
        {
            int k = 0;
            foreach (var bicluster in this.ExpectedBiclusters)
            {
                for (int index_1 = 0; index_1 < bicluster.cluster1.Count; ++index_1)
                {
                    k = 0;
                    for (int index_2 = 0; index_2 < bicluster.cluster2.Count; ++index_2)
                    {
                        if (k == values.Length)
                        {
                            k = 0;
                        }
                        this.Vmatrix[bicluster.cluster1[index_1], bicluster.cluster2[index_2]] = values[k];
                        ++k;
                    }
                }
            }
        }

        public void GenerateConstantValuesOnRows(double[] values)
        {
            int k = 0;
            foreach (var bicluster in this.ExpectedBiclusters)
            {
                for (int index_1 = 0; index_1 < bicluster.cluster1.Count; ++index_1)
                {
                    if (k == values.Length)
                    {
                        k = 0;
                    }
                    for (int index_2 = 0; index_2 < bicluster.cluster2.Count; ++index_2)
                    {
                        this.Vmatrix[bicluster.cluster1[index_1], bicluster.cluster2[index_2]] = values[k];
                    }
                    ++k;
                }
            }
        }

        internal void SaveMatrixInFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            List<string> lines = new List<string>();
            string line = "";
            for (int i = -1; i < this.dim1; ++i)
            {
                for (int j = -1; j < this.dim2; ++j)
                {
                    if (i == -1 && j == -1)
                    {
                        line += "Rows/Columns";
                        continue;
                    }
                    else
                    if (i == -1)
                    {
                        line = line + string.Format("\tcol{0}", j);
                        continue;
                    }
                    if (j == -1)
                    {
                        lines.Add(line);
                        line = new string(new char[0]);
                        line = line + string.Format("row{0}", i);
                        continue;
                    }
                    line = line + "\t" + Convert.ToSingle(Vmatrix.GetValue(i, j)).ToString().Replace(',', '.');
                }
            }
            lines.Add(line);
            File.WriteAllLines(path, lines);
        }

        /// <summary>
        /// Saves the matrix to text format
        /// </summary>
        /// <param name="path"> The path where the file will be saved </param>
        public void SaveMatrixinTextFile(string path)
        {
            List<string> line = new List<string>();
            line.Add(String.Format("{0}\t{1}\t{2}", this.ExpectedBiclusters.Count, this.name, this.group));
            for (int i = 0; i < ExpectedBiclusters.Count; ++i)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder("");
                sb.Append(ExpectedBiclusters[i].cluster1.Count).Append('\t');
                foreach (var val in ExpectedBiclusters[i].cluster1)
                {
                    sb.Append(val).Append('\t');
                }
                sb.Append(ExpectedBiclusters[i].cluster2.Count).Append('\t');
                foreach (var val in ExpectedBiclusters[i].cluster2)
                {
                    sb.Append(val).Append('\t');
                }
                line.Add(sb.ToString().TrimEnd());
            }
            for(int x = 0; x < dim1; ++x)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder("");
                for(int y = 0; y < dim2; ++y)
                {
                    sb.Append(Vmatrix[x, y]).Append('\t');
                }
                line.Add(sb.ToString().TrimEnd());
            }
            File.WriteAllLines(path, line.ToArray());
        }

        public void AddBicluster(int Xlen,int Ylen,int X,int Y)
        {
            Bicluster bic = new Bicluster(X, Y, Xlen, Ylen);
            this.ExpectedBiclusters.Add(bic);
        }
    }
}
