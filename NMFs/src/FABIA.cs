/*
 * Factors the data matrix in Vmatrix into loadings and factor values by sparse factor analysis,
 * after scaling the data once in PreProcessing. UpdateStep runs fabic for MaxNumberOfSteps
 * iterations in a single call. Each iteration works out factor estimates for every column through
 * Cholesky-based inverses, re-estimates the loadings with a soft threshold, and updates a noise
 * variance for each row. fabic takes its starting loadings from Wmatrix, writes the final loadings
 * back to Wmatrix and the factor values to Hmatrix, and stores the last largest explained row term
 * in divergence. Any exception is logged and swallowed.
 */
using BiClusteringCommon;
using Common;
using ILNumerics;
using System;
using System.Linq;

namespace NMFs
{
    [Serializable]
    public class FABIA:NMF
    {
        /// <summary>
        /// Set once the data has been scaled, so later PreProcessing calls do not scale values a
        /// second time; new bool() starts it at false.
        /// </summary>
        bool IsNormalized = new bool();
        /// <summary>
        /// Largest absolute row term from fabic's last noise update; DivernegceValue returns it
        /// unchanged.
        /// </summary>
        private double divergence;

        public FABIA(Methods Method, Matrix MatrixData):base(MatrixData, Method)
        {
            this.Method = Method;
        }

        /// <summary>
        /// Rebuilds a rows-by-cols array from a flat column-major sequence, taking element (row,
        /// col) from index col*rows+row. Example: rows=2, cols=2, values {1,2,3,4} give a first
        /// column of 1,2 and a second column of 3,4. values must hold at least rows*cols items.
        /// </summary>
        private static double[,] ToTwoDimensional(double[] values, int rows, int cols)
        {
            double[,] result = new double[rows, cols];
            for (int col = 0; col < cols; col++)
            {
                for (int row = 0; row < rows; row++)
                {
                    result[row, col] = values[col * rows + row];
                }
            }
            return result;
        }

        /// <summary>
        /// Runs NumOfStep iterations of the sparse factor fit and then writes the results to
        /// Wmatrix and Hmatrix. The loop stops early when every row's explained term falls below
        /// spz.
        /// </summary>
        private void fabic(int NumOfStep)
        {
            int itr, k, n, d, j, i;  // indexes and control variables
            double a, b, c, sf_a, sf_b;
            double div = 0.0;
            int X_rows = Vmatrix.Size[0];
            int X_cols = Vmatrix.Size[1];
            // The data is copied to a plain array so the loops below index doubles directly.
            // ILNumerics stores data column-major, which is the order ToTwoDimensional expects.
            double[,]X = ToTwoDimensional(Vmatrix.ToArray<double>(), X_rows, X_cols);

            int L = ExpectedBiClusterCount;
                // Wmatrix must have X_rows rows and at least L columns. Otherwise the indexing
                // below throws, and UpdateStep only logs the error.
                double[,] lambda = ToTwoDimensional(Wmatrix.ToArray<double>(), Wmatrix.Size[0], Wmatrix.Size[1]);
            double mu = 1, mc = 0.2;

            // One prior precision per data column and factor, all starting at 1; each column's row
            // is rewritten inside the iteration.
            double[,] phi = new double[X_cols, L];
            for (j = 0; j < X_cols; j++)
            {
                for (i = 0; i < L; i++)
                {
                    phi[j, i] = 1 * mu;
                }
            }

            double[] psi = new double[X_rows];

            double spl = 0.1;
            double spz = 0.001;
            double eps = 1e-10;
            double sf_psi = 0.0;
            double sp = 0.5;
            double psi_freeze = 0;
            double min_psi_var = 1;

            // variables
            int version = 1;
            int itr_end = NumOfStep;
            int nL = 0;
            int pN = 0;
            int cyc = 0;
            double[] psi_inv = new double[X_rows];
            double[] u_v = new double[L];
            double[] header = new double[L];
            double[,] F = new double[L, L];
            double[,] aux = new double[L, L];
            double[,] H = new double[L, L];
            double[,] v = new double[L, L];
            double[,] M = new double[X_rows, L];
            double[,] W = new double[X_rows, L];

            // Both constants are kept positive and used negated. sp becomes -0.5, the exponent in
            // the phi update. sf_psi becomes zero, so the Pow term in the loading threshold is
            // always 1.
            sf_psi = -sf_psi;
            sp = -sp;
            // a is 1/X_cols and turns sums over columns into means; b is reused as scratch in
            // every later loop.
            a = 1 / (double)X_cols;
            b = 1 / (double)X_rows;

            // min_psi_var is the floor for every phi value, and it is never allowed below spz.
            if (min_psi_var < spz)
              min_psi_var = spz;

            //! Initialize variances
            for (d = 0; d < X_rows; d++) // all rows
            {
              c = 0.0; // sum of squares of a row
              for (n = 0; n < X_cols; n++)
                c += X[d, n] * X[d, n];
              // psi_inv holds the row's mean of squares, floored at spz; the noise update later
              // subtracts the explained part from it. Example: a row 1,2,3 over 3 columns gives
              // 14/3 ≈ 4.667 and a starting psi of 0.2*4.667 ≈ 0.933.
              psi_inv[d] = c * a; // 1/psi
              if (psi_inv[d] < spz)
                psi_inv[d] = spz;
              psi[d] = mc * psi_inv[d];
        }

            // START OF LOOP
            for (itr = 0; itr < itr_end; itr++)
            {
                // M is lambda with each row divided by that row's noise variance. psi is always at
                // least 0.2*spz here and never below spz later, so the division stays finite.
                for (j = 0; j < L; j++)
                {
                    for (d = 0; d < X_rows; d++)
                    {
                        M[d, j] = lambda[d, j] / psi[d];
                    }
                }
                // aux = transpose(lambda) times M, an L-by-L symmetric matrix. Only the diagonal
                // and upper half are summed; each sum is mirrored into the lower half.
                for (j = 0; j < L; j++)
                {
                    c = 0.0;
                    for (d = 0; d < X_rows; d++)
                    {
                        c += M[d, j] * lambda[d, j];
                    }
                    aux[j, j] = c;
                }
                for (j = 0; j < L - 1; j++)
                {
                    for (k = j + 1; k < L; k++)
                    {
                        c = 0.0;
                        for (d = 0; d < X_rows; d++)
                        {
                            c += M[d, j] * lambda[d, k];
                        }
                        aux[k, j] = aux[j, k] = c;
                    }
                }

                // W and F are reset on every iteration because the column loop adds into them. F's
                // diagonal starts at spz so that its Cholesky step later has a positive start.
                for (j = 0; j < L; j++)
                {
                    for (d = 0; d < X_rows; d++)
                    {
                        W[d, j] = 0.0; // expectation of x*y
                    }
                    for (k = 0; k < L; k++)
                    {
                        F[j, k] = (j == k ? spz : 0d); // init of facto covariance matrix
                    }
                }

                // For each data column i, H becomes aux plus phi[i] on its diagonal, and v is then
                // set to the inverse of H. H must be positive definite, which holds while phi
                // stays positive; otherwise Math.Sqrt yields NaN.
                for (i = 0; i < X_cols; i++)
                {     // !!! loop of samples X_cols columns
                    for (j = 0; j < L; j++)
                    {
                        for (k = 0; k < L; k++)
                        { // sum
                            if (j == k)
                            {
                                H[j, j] = aux[j, j] + phi[i, j];
                            }
                            else
                            {
                                H[j, k] = aux[j, k];
                            }
                        }
                    }

                    // Cholesky decomposition of H
                    for (k = 0; k < L; k++)
                    {
                        // In-place Cholesky: the lower triangle of H becomes the factor, with
                        // H[k,k] the square root of the reduced pivot. The upper triangle keeps
                        // the aux values and is never read here. v is cleared because the next two
                        // passes build the inverse in it.
                        for (j = k; j < L; j++)
                        {
                            b = H[k, j]; // sum of a row of H / reduced column
                            for (n = k - 1; n >= 0; n--)
                            {
                                b -= H[k, n] * H[j, n];
                            }
                            v[j, k] = v[k, j] = 0;
                            if (k == j)
                            {
                                H[k, k] = Math.Sqrt(b);
                            }
                            else
                            {
                                H[j, k] = b / H[k, k];
                            }
                        }
                    }
                    // Forward substitution: v[j,k] for j<=k receives the inverse of the lower
                    // Cholesky factor.
                    for (k = 0; k < L; k++)
                    {
                        for (j = 0; j <= k; j++)
                        {
                            b = (k == j ? 1d : 0d);
                            for (n = k - 1; n >= j; n--)
                            {
                                b -= H[k, n] * v[j, n];
                            }
                            v[j, k] = b / H[k, k];
                        }
                    }
                    // Back substitution, from the last row upward, turns that into the full
                    // inverse of H and writes it symmetrically into both halves of v.
                    for (k = L - 1; k >= 0; k--)
                    {
                        for (j = 0; j <= k; j++)
                        {
                            b = (k < j) ? 0d : v[j, k];
                            for (n = k + 1; n < L; n++)
                            {
                                b -= H[n, k] * v[j, n];
                            }
                            v[j, k] = v[k, j] = b / H[k, k];
                        }
                    }
                    // Cholesky ended

                    // given x[d,n] calculate z[k,n] !!! loop over samples
                    for (k = 0; k < L; k++)
                    {
                        // header = transpose(M) times column i. The loop below then multiplies v
                        // by header to get this column's factor estimates.
                        c = 0.0;
                        for (d = 0; d < X_rows; d++)
                        {
                            c += M[d, k] * X[d, i];
                        }
                        header[k] = c;
                    }
                    for (k = 0; k < L; k++)
                    {
                        c = 0.0;
                        for (n = 0; n < L; n++)
                        {
                            c += v[k, n] * header[n];  // v_kn * header_n
                        }
                        // With version at 1, estimates below eps become zero, so factor estimates
                        // are never negative. Only kept estimates add column i into W.
                        if (c < eps && version > 0)
                        {
                            c = 0.0;
                            u_v[k] = 0.0;
                        }
                        else
                        {
                            u_v[k] = c;
                            for (d = 0; d < X_rows; d++)
                            {
                                W[d, k] += X[d, i] * c;
                            }
                        }
                    }
                    // F adds v plus the outer product of u_v for every column. header is reused to
                    // hold this column's diagonal of that sum for the phi update.
                    for (k = 0; k < L; k++)
                    {
                        for (n = 0; n < L; n++)
                        {
                            c = v[k, n] + u_v[k] * u_v[n];
                            F[k, n] += c;
                            if (k == n)
                            {
                                header[k] = c;
                            }
                        }
                    }
                    for (k = 0; k < L; k++)
                    {
                        // phi becomes (spz+header)^-0.5 and is floored at min_psi_var. Example:
                        // header 0.999 gives 1; header 3.999 gives 0.5, which is raised to the
                        // floor of 1.
                        c = Math.Pow(spz + header[k], sp);  // exponent of filter_prec_factor
                        if (c < min_psi_var)
                        {
                            phi[i, k] = min_psi_var;
                        }
                        else
                        {
                            phi[i, k] = c;
                        }
                    }
                }      // END OF LOOP over samples

                // Calculate L * F^{-1} = F^{-1}
                for (k = 0; k < L; k++)
                {
                    // Same Cholesky and two-pass inversion as for H, applied to the accumulated F.
                    // Afterwards v holds the inverse of F and F's lower triangle holds its factor.
                    for (j = k; j < L; j++)
                    {
                        b = F[k, j];
                        for (n = k - 1; n >= 0; n--)
                        {
                            b -= F[k, n] * F[j, n];
                        }
                        v[j, k] = v[k, j] = 0;
                        if (k == j)
                        {
                            F[k, k] = Math.Sqrt(b);
                        }
                        else
                        {
                            F[j, k] = b / F[k, k];
                        }
                    }
                }
                for (k = 0; k < L; k++)
                {
                    for (j = 0; j <= k; j++)
                    {
                        b = (k == j ? 1d : 0d);
                        for (n = k - 1; n >= j; n--)
                        {
                            b -= F[k, n] * v[j, n];
                        }
                        v[j, k] = b / F[k, k];
                    }
                }
                for (k = L - 1; k >= 0; k--)
                {
                    for (j = 0; j <= k; j++)
                    {
                        b = (k < j) ? 0d : v[j, k];
                        for (n = k + 1; n < L; n++)
                        {
                            b -= F[n, k] * v[j, n];
                        }
                        v[j, k] = v[k, j] = b / F[k, k];
                    }
                }

                // calculate lambda, std_dev correction
                for (k = 0; k < L; k++)
                {
                    for (d = 0; d < X_rows; d++)
                    {
                        // b = row d of W times column k of the inverse of F, the unthresholded
                        // loading before sparsity is applied.
                        b = 0.0;
                        for (n = 0; n < L; n++)
                        {
                            b += W[d, n] * v[n, k];  // W * V^{-1} 
                        }
                        sf_b = (b > 0.0 ? 1.0 : (b == 0.0 ? 0.0 : -1d));
                        // With version at 1, only positive b can become a nonzero loading; zero or
                        // negative b gives 0.
                        if ((sf_b > 0) || (version <= 0))
                        {
                            // Because the Pow term is 1, the threshold is psi[d]*spl, and
                            // surviving values shrink by it. Example: psi 2 gives threshold 0.2,
                            // so b 0.5 becomes 0.3 and b 0.15 becomes 0.
                            sf_a = Math.Abs(psi[d] * spl * Math.Pow(eps + Math.Abs(b), sf_psi));
                            if (Math.Abs(b) > sf_a)
                            {
                                lambda[d, k] = b - sf_b * sf_a;
                            }
                            else
                            {
                                lambda[d, k] = 0.0;
                            }
                        }
                        else
                        {
                            lambda[d, k] = 0.0;
                        }
                    }
                }
                // POSITIVE; too many positive entries of lambda; however, only first pN columns contain data

                if ((pN > 0) && (pN < L) && (itr_end > cyc))
                {
                    for (d = 0; d < X_rows; d++)
                    {
                        for (k = 0; k < pN; k++)
                        {
                            u_v[k] = -1d;
                        }
                        for (k = 0; k < L; k++)
                        {
                            b = Math.Abs(lambda[d, k]);
                            if (b > u_v[pN - 1])
                            {
                                for (n = pN - 1; ((n > 0) && (b > u_v[n - 1])); n--)
                                {
                                    u_v[n] = u_v[n - 1];
                                }
                                u_v[n] = b;
                            }
                        }			// find largest pN of them
                        b = u_v[pN - 1];	        // treshold in phi, second part of pN largest columns
                        for (k = 0; k < L; k++)
                        {
                            if (b > Math.Abs(lambda[d, k]))
                            {
                                lambda[d, k] = 0.0;
                            }
                        }
                    }
                }

                // POSITIVE; too many positive entries of lambda; however, only first nL rows contain data
                if ((nL > 0) && (nL < X_rows) && (itr_end > cyc))
                {
                    for (k = 0; k < L; k++)
                    {
                        for (d = 0; d < nL; d++)
                        {
                            psi[d] = -1.0;
                        }
                        for (d = 0; d < X_rows; d++)
                        {
                            b = Math.Abs(lambda[d, k]);
                            if (b > psi[nL - 1])
                            {
                                for (n = nL - 1; ((n > 0) && (b > psi[n - 1])); n--)
                                {
                                    psi[n] = psi[n - 1];
                                }
                                psi[n] = b;
                            }
                        }			// second part of nL largest columns
                        b = psi[nL - 1];		// treshold in X
                        for (d = 0; d < X_rows; d++)
                        {
                            if (b > Math.Abs(lambda[d, k]))
                            {
                                lambda[d, k] = 0.0;
                            }
                        }
                    }
                }

                // update noise
                div = 0.0;
                for (d = 0; d < X_rows; d++)
                { // switch columns
                    // b sums lambda times W across factors for row d. The new psi is the row's
                    // mean square minus b/X_cols, floored at spz, and div keeps the largest |b|
                    // over all rows.
                    b = 0.0;
                    for (k = 0; k < L; k++)
                    {
                        b += lambda[d, k] * W[d, k];
                    }
                    if (Math.Abs(b) > div)
                        div = Math.Abs(b);

                    psi[d] = psi_inv[d] - a * b;
                    if (psi[d] < spz) psi[d] = spz;  // bound away from zero
                }
                divergence = div;

                // If even the largest |b| is below spz, every variance is set to spz and iteration
                // stops. The Z step then reports all zeros because it checks the same div.
                if (div < spz)    // X*X-lambda*W < spz
                {
                    for (d = 0; d < X_rows; d++)
                    {
                        psi[d] = spz;
                    }
                    for (i = 0; i < X_cols; i++)
                    {
                        for (j = 0; j < L; j++)
                        {
                            phi[i, j] = spz;
                        }
                    }
                    break;
                }

                // Orthogonalization + Sparseness
                if (psi_freeze > 0)
                {
                    for (k = 0; k < L; k++)
                    {
                        b = 0d;
                        for (d = 0; d < X_rows; d++)
                        {
                            b += lambda[d, k] * lambda[d, k];
                        } // sum of squares
                        b *= a;	      // normalization
                        b = Math.Sqrt(b) + eps;
                        b = psi_freeze / b;
                        for (d = 0; d < X_rows; d++)
                        {
                            lambda[d, k] *= b;
                        }
                        b *= b;
                        b = Math.Pow(b, sp);
                        for (i = 0; i < X_cols; i++)
                        {
                            phi[i, k] *= b;
                        }
                    }
                }
            }     // END OF LOOP

            // Calculate final z
            double[,] Z = new double[L, X_cols];

            // div reaches spz only when the loop ran to its end. A break, or NumOfStep of 0 where
            // div stays 0, leaves Z all zero.
            if (div >= spz)
            {    // there were useful columns
                // M and aux are rebuilt from the final lambda and psi, then the per-column
                // inversion is repeated. This time only Z[k,i] is filled with the clipped
                // estimate; phi, W and F are not changed.
                for (k = 0; k < L; k++)
                {
                    for (d = 0; d < X_rows; d++)
                    {
                        M[d, k] = lambda[d, k] / psi[d];
                    }
                }
                for (k = 0; k < L; k++)
                {
                    c = 0.0;
                    for (d = 0; d < X_rows; d++)
                    {
                        c += M[d, k] * lambda[d, k];
                    }
                    aux[k, k] = c;
                }
                for (k = 0; k < L - 1; k++)
                {
                    for (j = k + 1; j < L; j++)
                    {
                        c = 0.0;
                        for (d = 0; d < X_rows; d++)
                        {
                            c += M[d, k] * lambda[d, j];
                        }
                        aux[j, k] = aux[k, j] = c;
                    }
                }
                for (i = 0; i < X_cols; i++)
                {     // !!! loop over samples
                    for (j = 0; j < L; j++)
                    {
                        for (k = 0; k < L; k++)
                        { // sum
                            if (j == k)
                            {
                                H[j, j] = aux[j, j] + phi[i, j];
                            }
                            else
                            {
                                H[j, k] = aux[j, k];
                            }
                        }
                    }

                    // Cholesky decomposition of H
                    for (k = 0; k < L; k++)
                    {
                        for (j = k; j < L; j++)
                        {
                            b = H[k, j];// sum of a row of H / reduced column
                            for (n = k - 1; n >= 0; n--)
                            {
                                b -= H[k, n] * H[j, n];
                            }
                            v[j, k] = v[k, j] = 0;
                            if (k == j)
                            {
                                H[k, k] = Math.Sqrt(b);
                            }
                            else
                            {
                                H[j, k] = b / H[k, k];
                            }
                        }
                    }
                    for (k = 0; k < L; k++)
                    {
                        for (j = 0; j <= k; j++)
                        {
                            b = (k == j ? 1d : 0d);
                            for (n = k - 1; n >= j; n--)
                            {
                                b -= H[k, n] * v[j, n];
                            }
                            v[j, k] = b / H[k, k];
                        }
                    }
                    for (k = L - 1; k >= 0; k--)
                    {
                        for (j = 0; j <= k; j++)
                        {
                            b = (k < j) ? 0d : v[j, k];
                            for (n = k + 1; n < L; n++)
                            {
                                b -= H[n, k] * v[j, n];
                            }
                            v[j, k] = v[k, j] = b / H[k, k];
                        }
                    }
                    // Cholesky ended

                    // given x[d,n] calculate z[k,n] !!! loop over samples
                    for (k = 0; k < L; k++)
                    {
                        c = 0.0;
                        for (d = 0; d < X_rows; d++)
                        {
                            c += M[d, k] * X[d, i];
                        }
                        header[k] = c;
                    }
                    for (k = 0; k < L; k++)
                    {
                        c = 0.0;
                        for (n = 0; n < L; n++)
                        {
                            c += v[k, n] * header[n];  // v_kn * header_n
                        }
                        if (c < eps && version > 0)
                        {
                            c = 0.0;
                        }
                        Z[k, i] = c;
                    }
                }    // END OF LOOP over samples
            }
            else
            { // there were no useful columns
                for (i = 0; i < X_cols; i++)
                {     // !!! loop over samples
                    for (k = 0; k < L; k++)
                    {
                        Z[k, i] = 0.0;
                    }
                }
            }

            // The 2-D arrays convert implicitly to ILArray with their dimensions reversed, so .T
            // makes Wmatrix the X_rows-by-L loadings and Hmatrix the L-by-X_cols factor values,
            // and their product has the data's shape. Both are assigned only when fabic completes.
            ILArray<double> lambdaArray = lambda;
            Wmatrix = lambdaArray.T;

            ILArray<double> ZArray = Z;
            Hmatrix = ZArray.T;

        }

        /// <summary>
        /// Maps every entry to (x - min)/(max - min), with min and max starting at 0, so the range
        /// always includes 0. Example: values from 2 to 10 give min 0 and max 10, mapping 2 to 0.2
        /// and 10 to 1.
        /// </summary>
        private void NormaizeDataMatrix()
        {
            double min = 0, max = 0;
            foreach (var item in Vmatrix)
            {
                if(item>max) max = item;
                if(item<min) min = item;
            }
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    Vmatrix[j, i] = (Vmatrix[j, i] - min) / (max - min);
                }  
            }
            IsNormalized = true;
        }
        
        protected override void PreProcessing()
        {
            // Scales only on the first call; later calls find the flag set and leave the data as
            // is.
            if(!IsNormalized)
            NormaizeDataMatrix();
        }

        protected override double DivernegceValue()
        {
            return divergence;
        }

        protected override void UpdateStep()
        {
            try
            {
                // One call runs the complete fit for MaxNumberOfSteps iterations rather than a
                // single iteration.
                switch(Method)
                {
                    case Methods.FABIA:
                        fabic(MaxNumberOfSteps);
                        break;
                        case Methods.FABIAS:
                        break;
                }               
            }
            catch (Exception ex)
            {
                // Only the message is written to Log.txt and the exception is swallowed. Callers
                // see no failure, and Wmatrix and Hmatrix keep their earlier values.
                Logger.Log(ex.Message, LogTypes.Error, "Log.txt");
            }
        }
    }
}
