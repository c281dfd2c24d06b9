/*
 * Estimates how a handset sits in a vehicle from accelerometer samples. The direction of gravity
 * comes from the summed samples of one list. The other list of straight-driving samples is
 * projected onto the plane perpendicular to gravity, and the principal axis of their covariance
 * becomes the forwards axis. FindDirection runs the steps in order, and each step reads the shared
 * m_deviceOrientation or lists left by the one before: earth vector, then projection, then
 * eigenvectors, then the sign check and the sideways cross product. Results are read afterwards
 * through GetCalculatedOrientation, GetEarthVector and GetForwardsVector, and the outcome of the
 * last run is kept in m_failureCause.
 */
using System;
using System.Collections.Generic;
using LorroLio.DataAccess;
using LorroLio.Services;
using Serilog;

namespace LorroLio {
    class DirectionFromAcceleration {
        /// <summary>
        /// Detailed outcome of FindDirection's steps; the value reached by the latest run is kept
        /// in m_failureCause.
        /// </summary>
        public enum InternalResult
        {
            DIRECTION_FROM_ACCEL_SUCCESS,
            DIRECTION_FROM_ACCEL_NO_JOURNEY_DATA,
            DIRECTION_FROM_ACCEL_EARTH_VECTOR_INSUFFICIENT_DATA,
            DIRECTION_FROM_ACCEL_EARTH_VECTOR_NOT_FOUND,
            DIRECTION_FROM_ACCEL_STRAIGHT_ACCEL_NOT_FOUND,
            DIRECTION_FROM_ACCEL_EIGEN_FAIL
        }

        /// <summary>
        /// The public result of FindDirection and the getters, reduced to success or failure; the
        /// specific cause is only in m_failureCause.
        /// </summary>
        public enum Result
        {
            DIRECTION_FROM_ACCEL_SUCCESS,
            DIRECTION_FROM_ACCEL_FAILURE
        }

        /// <summary>
        /// Double-precision working vector; results are narrowed to float only when copied into
        /// DeviceOrientation.
        /// </summary>
        private struct Vector3D {
            public double x;
            public double y;
            public double z;
        }

        /// <summary>
        /// Samples excluded from the end of the list when averaging gravity, and the count must
        /// exceed it or the result is insufficient data.
        /// </summary>
        private const int EARTH_VECTOR_WINDOW_SIZE = 6;
        private const double EARTH_VECTOR_VARIANCE_MAX = 0.0001;
        /// <summary>
        /// Shared output of the steps: FindEarthVector writes the earth vector, and FindDirection
        /// writes forwards, sideways and quality. Replaced by a new object at the start of each
        /// FindDirection call.
        /// </summary>
        private DeviceOrientation m_deviceOrientation;
        /// <summary>
        /// Eigen results of the last run that reached the eigen step, largest eigenvalue first;
        /// index 0 becomes the forwards axis.
        /// </summary>
        private double[] m_eigenValues;
        private Vector3D[] m_eigenVectors;
        /// <summary>
        /// Written on every FindDirection call, including successful ones, so it reflects the
        /// latest run.
        /// </summary>
        public InternalResult m_failureCause;
        public int m_invalidPduCount;
        private ILoggingService _logger;

        //***************************************************************************
        private double CalculateCovariance(List<Double> list1, List<Double> list2) 
        {
            // Population covariance of two equal-length lists: subtract each list's mean, sum the
            // products of paired deviations, and divide by the count rather than count minus one.
            // For [1,3] and [2,6] the means are 2 and 4, the products are (-1)(-2) and (1)(2), so
            // the result is 4/2 = 2. Passing the same list twice gives its variance. Empty lists
            // make the means and the result NaN through 0/0.
            double result = 0;
            if (list1.Count != list2.Count) 
            {
                // Checked first because the later loop indexes both lists with one counter.
                throw new Exception("Unequal list lengths");
            }

            //find means
            double m1=0, m2=0, sum = 0;
            for (int i = 0; i < list1.Count; i++) 
            {
                m1 += list1[i];
                m2 += list2[i];
            }
            m1 /= list1.Count;
            m2 /= list2.Count;

            //calculate covariance
            for (int i = 0; i < list1.Count; i++) 
            {
                var a = (list1[i] - m1);
                var b = (list2[i] - m2);
                sum += (a * b);
            }
            result = sum / (list1.Count);
            return result;
        }

        //***************************************************************************
        private void CalculateVarianceTriplet(List<Vector3D> input, ref Vector3D output) 
        {
            // Fills output with the population variance of each axis separately. It splits the
            // samples into per-axis lists and takes each list's covariance with itself. Output's
            // previous values are overwritten.
            List<double> lx, ly, lz;
            lx = new List<double>();
            ly = new List<double>();
            lz = new List<double>();

            //copy to lists
            for (int i =0;i< input.Count; i++) 
            {
                lx.Add(input[i].x);
                ly.Add(input[i].y);
                lz.Add(input[i].z);
            }

            //output variance
            output.x = CalculateCovariance(lx, lx);
            output.y = CalculateCovariance(ly, ly);
            output.z = CalculateCovariance(lz, lz);
        }

        //***************************************************************************
        private InternalResult FindEarthVector(List<SensorData> allAccel)
        {
            // Starts at insufficient data and becomes not found only when there are more than
            // EARTH_VECTOR_WINDOW_SIZE samples. It becomes success once a non-zero sum can be
            // normalised. The sum runs from the start up to, but not including, the last six
            // samples: with 10 samples indices 0 to 3 are used, and with 7 samples only index 0.
            InternalResult rc = InternalResult.DIRECTION_FROM_ACCEL_EARTH_VECTOR_INSUFFICIENT_DATA;
            if (allAccel.Count > EARTH_VECTOR_WINDOW_SIZE)
            {
                rc = InternalResult.DIRECTION_FROM_ACCEL_EARTH_VECTOR_NOT_FOUND;

                /*direction of the summed acceleration*/
                double x_avg, y_avg, z_avg;
                x_avg = y_avg = z_avg = 0;

                // Summing instead of averaging is fine because only the direction is kept after
                // normalising.
                for (int i = 0; i < allAccel.Count- EARTH_VECTOR_WINDOW_SIZE; i++)
                {
                    x_avg += allAccel[i].AccelX;
                    y_avg += allAccel[i].AccelY;
                    z_avg += allAccel[i].AccelZ;
                }
                // Example: sums of (0, 0, 19.6) give length 19.6 and an earth vector of (0, 0, 1).
                double length = Math.Sqrt(x_avg * x_avg + y_avg * y_avg + z_avg * z_avg);
                // An all-zero sum has no direction, so the earth vector is left untouched and the
                // result stays not found.
                if (length != 0)
                {
                    // Stored as a unit vector, which the projection step depends on: I - p p^T
                    // removes the whole gravity component only when p has length one.
                    m_deviceOrientation.m_earthVector.m_x = (float)(x_avg / length);
                    m_deviceOrientation.m_earthVector.m_y = (float)(y_avg / length);
                    m_deviceOrientation.m_earthVector.m_z = (float)(z_avg / length);
                    rc = InternalResult.DIRECTION_FROM_ACCEL_SUCCESS;
                }
            }
            return rc;
        }

        //***************************************************************************
        private InternalResult ProjectOntoPlaneNormalToEarth(List<SensorData> straightAccel, ref List<Vector3D> planeAccel)
        {
            // Needs a non-zero earth vector from FindEarthVector; otherwise nothing is appended to
            // planeAccel and the result is earth vector not found.
            InternalResult rc = InternalResult.DIRECTION_FROM_ACCEL_EARTH_VECTOR_NOT_FOUND;
            if ((m_deviceOrientation.m_earthVector.m_x != 0) || (m_deviceOrientation.m_earthVector.m_y != 0) || 
                (m_deviceOrientation.m_earthVector.m_z != 0))
            {
                for (int i = 0; i < straightAccel.Count; i++)
                {
                    double vx, vy, vz, px, py, pz;
                    // Each output is v minus p times (p · v), the sample with its component along
                    // gravity removed. Outputs are appended in input order, one per sample, so
                    // FindDirection's fresh planeAccel ends with as many entries as straightAccel.
                    vx = straightAccel[i].AccelX;
                    vy = straightAccel[i].AccelY;
                    vz = straightAccel[i].AccelZ;
                    px = m_deviceOrientation.m_earthVector.m_x;
                    py = m_deviceOrientation.m_earthVector.m_y;
                    pz = m_deviceOrientation.m_earthVector.m_z;

                    Vector3D o;
                    // Row x of (I - p p^T) times v. For p = (0,0,1), v = (1,2,9) gives o =
                    // (1,2,0).
                    o.x = vx * (1 - px * px) + vy * (-px * py) + vz * (-px * pz);
                    o.y = vx * (-py * px) + vy * (1 - py * py) + vz * (-py * pz);
                    o.z = vx * (-pz * px) + vy * (-pz * py) + vz * (1 - pz * pz);

                    planeAccel.Add(o);
                }
                // With no straight-driving samples the covariances would be 0/0.
                rc = straightAccel.Count > 0 ? InternalResult.DIRECTION_FROM_ACCEL_SUCCESS : InternalResult.DIRECTION_FROM_ACCEL_STRAIGHT_ACCEL_NOT_FOUND;
            }
            return rc;
        }

        //***************************************************************************
        private void CalculateCovarianceMatrix(List<Vector3D> planeAccel, ref double[,] covarianceMatrix)
        {
            //covarianceMatrix is of size 3x3
            List<double> x, y, z;
            // Builds the 3x3 population covariance of the projected samples. Entry [r,c] pairs
            // component r with component c, so [0,1] and [1,0] are computed separately but come
            // out equal. covarianceMatrix must already be 3x3, and every entry is overwritten.
            x = new List<double>();
            y = new List<double>();
            z = new List<double>();

            //copy to component lists
            for (int i = 0; i < planeAccel.Count; i++)
            {
                x.Add(planeAccel[i].x);
                y.Add(planeAccel[i].y);
                z.Add(planeAccel[i].z);
            }

            covarianceMatrix[0, 0] = CalculateCovariance(x, x);
            covarianceMatrix[0, 1] = CalculateCovariance(x, y);
            covarianceMatrix[0, 2] = CalculateCovariance(x, z);
            covarianceMatrix[1, 0] = CalculateCovariance(y, x);
            covarianceMatrix[1, 1] = CalculateCovariance(y, y);
            covarianceMatrix[1, 2] = CalculateCovariance(y, z);
            covarianceMatrix[2, 0] = CalculateCovariance(z, x);
            covarianceMatrix[2, 1] = CalculateCovariance(z, y);
            covarianceMatrix[2, 2] = CalculateCovariance(z, z);
        }

        //***************************************************************************
        private InternalResult FindEigenValuesVectors(double[,] covarianceMatrix, ref double[] eigenValues, ref Vector3D[] eigenVectors)
        {
            long i, j, n;
            // Diagonalises a copy of the matrix in place, takes the diagonal magnitudes as
            // eigenvalues, then derives each eigenvector from the original matrix. eigenValues and
            // eigenVectors must have length 3 and are overwritten. n counts sweeps. The result is
            // EIGEN_FAIL unless the off-diagonal test passes in fewer than 20 sweeps and the first
            // eigenvector has non-zero length.
            double[,] localMatrix = new double[3, 3];
            double[] offDiag = new double[3];
            double tol;

            InternalResult rc = InternalResult.DIRECTION_FROM_ACCEL_EIGEN_FAIL;

            //Constrain to 3x3 case only
            if ((covarianceMatrix.Length != 9) || (eigenValues.Length != 3) || (eigenVectors.Length != 3))
            {
                throw new Exception("Algorithm is specific to 3x3 real matrices");
            }

            /***************** Use Jacobi algorithm ***************************/
            /* Copy [in] to [1] */
            n = 0;

            // Works on a copy so covarianceMatrix stays intact; the eigenvector step later needs
            // its original entries.
            for (i = 0; i < 3; i++)
            {
                for (j = 0; j < 3; j++)
                {
                    localMatrix[i, j] = covarianceMatrix[i, j];
                }
            }

            /* Initialize Off_Diag_, Tol_ */
            tol = 0;

            // offDiag[j] is the sum of squares of column j without its diagonal entry, and tol is
            // the largest of the three sums.
            for (j = 0; j < 3; j++)
            {
                offDiag[j] = 0;

                for (i = 0; i < 3; i++)
                {
                    if (i != j)
                    {
                        offDiag[j] = offDiag[j] + (localMatrix[i, j] * localMatrix[i, j]);
                    }
                }

                if (offDiag[j] > tol)
                {
                    tol = offDiag[j];
                }
            }

            // tol is the largest column sum of squared off-diagonal entries, so the loop ends once
            // every column is below 1E-24.
            while ((tol > 1E-24) && (n < 20))
            {

                /* Recalculate Tolerance */

                long sum = 0;

                // sum counts the columns still above the threshold. It is at least 1 inside the
                // loop and is used only to damp each update.
                for (j = 0; j < 3; j++)
                {

                    if (offDiag[j] > 1E-24)
                    {
                        sum++;
                    }
                }
                for (j = 0; j < 3; j++)
                {

                    if (offDiag[j] > 1E-24)
                    {

                        for (i = 0; i < 3; i++)
                        {

                            if (i != j)
                            {

                                double val1 = (localMatrix[j, j] - localMatrix[i, i]);
                                double val2 = val1 * val1;

                                // Equal diagonal entries give val1 = 0, so that pair is skipped to
                                // avoid dividing by zero.
                                if (val2 > 0)
                                {

                                    // tang reduces to A[i,j]/val1 and is then damped by the count
                                    // of unconverged columns, so one pass does not overshoot.
                                    double tang = localMatrix[i, j] * val1 / val2;
                                    // Example: with sum = 2 and an undamped tang of 0.5, cang =
                                    // 1/(0.5·2 + 1) = 0.5, so tang becomes 0.25.
                                    double cang = Math.Abs(tang) * sum + 1;
                                    cang = 1 / cang;
                                    tang *= cang;


                                    for (int k = 0; k < 3; k++)
                                    {
                                        // Adding tang times column i to column j, then subtracting
                                        // tang times row j from row i, is a similarity transform.
                                        // The eigenvalues are therefore kept, while entry [i,j] is
                                        // reduced towards zero to first order.
                                        localMatrix[k, j] = localMatrix[k, j] + tang * localMatrix[k, i];
                                    }

                                    for (int k = 0; k < 3; k++)
                                    {
                                        localMatrix[i, k] = localMatrix[i, k] - tang * localMatrix[j, k];
                                    }
                                }
                            }
                        }
                    }
                }

                /* Reinitialize Off_Diag_, Tol_ */
                tol = 0;

                // Recomputed after every sweep so the while test sees the new largest column.
                for (j = 0; j < 3; j++)
                {

                    offDiag[j] = 0;

                    for (i = 0; i < 3; i++)
                    {

                        if (i != j)
                        {

                            offDiag[j] = offDiag[j] + (localMatrix[i, j] * localMatrix[i, j]);
                        }
                    }

                    if (offDiag[j] > tol)
                    {

                        tol = offDiag[j];
                    }
                }

                n++;
            }

            /* Copy processed [1] to Evals_ */
            if (n < 20)
            {
                // The diagonal magnitudes become the eigenvalues; a negative diagonal entry is
                // stored as its absolute value.
                for (i = 0; i < 3; i++)
                {
                    eigenValues[i] = Math.Abs(localMatrix[i, i]);
                }


                /* Sort Evals_ */
                for (i = 0; i < 3; i++)
                {
                    // Three bubble passes over adjacent pairs sort the values in descending order,
                    // so [0] is the largest-variance axis. For example, [0.1, 2.5, 0] becomes
                    // [2.5, 0.1, 0].
                    for (j = 0; j < (3 - 1); j++)
                    {
                        if (eigenValues[j] < eigenValues[j + 1])
                        {
                            double tmp = eigenValues[j];
                            eigenValues[j] = eigenValues[j + 1];
                            eigenValues[j + 1] = tmp;
                        }
                    }
                }

                /* At this point Evals_ has been sorted in descending order */

                //*******
                //calculate eigenvectors
                Array.Copy(covarianceMatrix, localMatrix, covarianceMatrix.Length);

                // calc vector [0]
                localMatrix[0, 0] = (localMatrix[0, 0] - eigenValues[0]);
                localMatrix[1, 1] = (localMatrix[1, 1] - eigenValues[0]);
                localMatrix[2, 2] = (localMatrix[2, 2] - eigenValues[0]);

                // Each vector is the cofactor (cross product) of two rows of (C - lambda I). If
                // those rows are parallel the length is 0 and the division below gives NaN; for
                // the forwards vector [0] that is a failure.
                eigenVectors[0].x = (localMatrix[1, 1] * localMatrix[2, 2] - localMatrix[1, 2] * localMatrix[2, 1]);
                eigenVectors[0].y = -(localMatrix[1, 0] * localMatrix[2, 2] - localMatrix[1, 2] * localMatrix[2, 0]);
                eigenVectors[0].z = (localMatrix[1, 0] * localMatrix[2, 1] - localMatrix[1, 1] * localMatrix[2, 0]);

                //calc vector [1]
                Array.Copy(covarianceMatrix, localMatrix, covarianceMatrix.Length);
                // Each eigenvector starts from a fresh copy of the original matrix so the previous
                // diagonal shift does not carry over. Vector [1] uses rows 0 and 2, and vector [2]
                // uses rows 0 and 1. The sign of each is arbitrary, which is why
                // CheckFwdVectorOrientation later fixes the forwards sign.
                localMatrix[0, 0] = (localMatrix[0, 0] - eigenValues[1]);
                localMatrix[1, 1] = (localMatrix[1, 1] - eigenValues[1]);
                localMatrix[2, 2] = (localMatrix[2, 2] - eigenValues[1]);

                eigenVectors[1].x = -(localMatrix[0, 1] * localMatrix[2, 2] - localMatrix[0, 2] * localMatrix[2, 1]);
                eigenVectors[1].y = (localMatrix[0, 0] * localMatrix[2, 2] - localMatrix[0, 2] * localMatrix[2, 0]);
                eigenVectors[1].z = -(localMatrix[0, 0] * localMatrix[2, 1] - localMatrix[0, 1] * localMatrix[2, 0]);

                // calc vector [2]
                Array.Copy(covarianceMatrix, localMatrix, covarianceMatrix.Length);
                localMatrix[0, 0] = (localMatrix[0, 0] - eigenValues[2]);
                localMatrix[1, 1] = (localMatrix[1, 1] - eigenValues[2]);
                localMatrix[2, 2] = (localMatrix[2, 2] - eigenValues[2]);

                eigenVectors[2].x = (localMatrix[0, 1] * localMatrix[1, 2] - localMatrix[0, 2] * localMatrix[1, 1]);
                eigenVectors[2].y = -(localMatrix[0, 0] * localMatrix[1, 2] - localMatrix[0, 2] * localMatrix[1, 0]);
                eigenVectors[2].z = (localMatrix[0, 0] * localMatrix[1, 1] - localMatrix[0, 1] * localMatrix[1, 0]);

                //normalize to 1
                double length;

                length = Math.Sqrt(eigenVectors[0].x * eigenVectors[0].x + eigenVectors[0].y * eigenVectors[0].y +
                    eigenVectors[0].z * eigenVectors[0].z);
                // Only vector [0] is checked here. On failure the method returns EIGEN_FAIL and
                // leaves all three vectors unnormalised.
                if (length == 0)
                {
                    return rc;
                }
                eigenVectors[0].x /= length;
                eigenVectors[0].y /= length;
                eigenVectors[0].z /= length;

                length = Math.Sqrt(eigenVectors[1].x * eigenVectors[1].x + eigenVectors[1].y * eigenVectors[1].y +
                    eigenVectors[1].z * eigenVectors[1].z);
                eigenVectors[1].x /= length;
                eigenVectors[1].y /= length;
                eigenVectors[1].z /= length;

                length = Math.Sqrt(eigenVectors[2].x * eigenVectors[2].x + eigenVectors[2].y * eigenVectors[2].y +
                    eigenVectors[2].z * eigenVectors[2].z);
                eigenVectors[2].x /= length;
                eigenVectors[2].y /= length;
                eigenVectors[2].z /= length;

                rc = InternalResult.DIRECTION_FROM_ACCEL_SUCCESS;
            }
            return rc;
        }
        //***************************************************************************
        private double CheckFwdVectorOrientation(List<Vector3D> planeAccel, ref Vector3D fwdVector) 
        {
            // Votes on the sign of the forwards axis. Each projected sample adds 1 if it points
            // along fwdVector, subtracts 1 if it points against it, and adds nothing if it is
            // perpendicular; the total is then divided by the count. A negative ratio flips
            // fwdVector in place and is negated, so the returned value lies in [0, 1]. For 10
            // samples with 7 along, 2 against and 1 perpendicular, the result is 5/10 = 0.5. An
            // empty list gives 0/0 = NaN, but FindDirection calls this only after the projection
            // step has required at least one sample.
            double sum = 0,result;

            for (int i =0;i< planeAccel.Count; i++) 
            {
                double val = fwdVector.x * planeAccel[i].x + fwdVector.y * planeAccel[i].y + fwdVector.z * planeAccel[i].z;
                if (val > 0)
                {
                    sum++;
                }
                else if (val < 0)
                {
                    sum--;
                }
            }
            result = sum / planeAccel.Count;
            if (result < 0)
            {
                fwdVector.x = -fwdVector.x;
                fwdVector.y = -fwdVector.y;
                fwdVector.z = -fwdVector.z;
                result = -result;
            }
            return result;
        }

        //***************************************************************************
        public DirectionFromAcceleration() {
            // The logging service is resolved through Xamarin.Forms' DependencyService. A new
            // DeviceOrientation is created so the getters have an object to read before
            // FindDirection runs.
            _logger = Xamarin.Forms.DependencyService.Get<ILoggingService>();
            Log.Verbose("DirectionFromAcceleration");
            m_deviceOrientation = new DeviceOrientation();
        }

        //***************************************************************************
        public Result FindDirection(List<HandsetSensorData> allAccel, List<HandsetSensorData> straightAccel) 
        {
            // Converts each handset sample with ToSensorData, keeping list order, and delegates.
            // Order matters because FindEarthVector skips the final samples of allAccel.
            List<SensorData> allData = new List<SensorData>();
            List<SensorData> straightData = new List<SensorData>();

            foreach (var item in allAccel) {
                allData.Add(item.ToSensorData());
            }

            foreach (var item in straightAccel) {
                straightData.Add(item.ToSensorData());
            }

            return FindDirection(allData,straightData);
        }

        /// <summary>
        /// Pipeline: gravity from allAccel, projection of straightAccel onto the horizontal plane,
        /// the largest-variance eigenvector as forwards, its sign fixed by majority, and sideways
        /// as earth x forwards. Each step runs only if all before it succeeded; m_failureCause
        /// records the first failure.
        /// </summary>
        public Result FindDirection(List<SensorData> allAccel, List<SensorData> straightAccel)
        {
            List<Vector3D> planeAccel = new List<Vector3D>();
            double[,] covarianceMatrix = new double[3, 3];
            // rc starts at success so the first step runs; each later step runs only if the
            // previous result is still success.
            InternalResult rc = InternalResult.DIRECTION_FROM_ACCEL_SUCCESS;
            Log.Verbose("FindDirection");

            // Reset so a failed run never reports vectors left over from an earlier call.
            m_deviceOrientation = new DeviceOrientation();

            /*Find earth vector*/
            if (rc == InternalResult.DIRECTION_FROM_ACCEL_SUCCESS)
            {
                rc = FindEarthVector(allAccel);
            }

            /*project each vector into plane normal to earth vector*/
            if (rc == InternalResult.DIRECTION_FROM_ACCEL_SUCCESS)
            {
                rc = ProjectOntoPlaneNormalToEarth(straightAccel, ref planeAccel);
            }

            /*find mutually orthogonal axes using a covariance matrix, iterate and find eigen values and vectors*/
            if (rc == InternalResult.DIRECTION_FROM_ACCEL_SUCCESS)
            {
                CalculateCovarianceMatrix(planeAccel, ref covarianceMatrix);
                // New arrays are allocated on each run that reaches this step, because
                // FindEigenValuesVectors requires length-3 arrays and overwrites them.
                m_eigenValues = new double[3];
                m_eigenVectors = new Vector3D[3];
                rc = FindEigenValuesVectors(covarianceMatrix, ref m_eigenValues, ref m_eigenVectors);
            }

            m_failureCause = rc;

            if (rc == InternalResult.DIRECTION_FROM_ACCEL_SUCCESS)
            {
                /* compare the maximum variance vector with the projected accelerations to find out which
                 * direction is forwards. */
                m_deviceOrientation.m_quality = CheckFwdVectorOrientation(planeAccel, ref m_eigenVectors[0]);

                // Narrowed from double to float here.
                m_deviceOrientation.m_forwardsVector.m_x = (float)m_eigenVectors[0].x;
                m_deviceOrientation.m_forwardsVector.m_y = (float)m_eigenVectors[0].y;
                m_deviceOrientation.m_forwardsVector.m_z = (float)m_eigenVectors[0].z;

                /*The third axis is formed from the cross product of the first two axes*/

                m_deviceOrientation.m_sidewaysVector.m_x = (m_deviceOrientation.m_earthVector.m_y * m_deviceOrientation.m_forwardsVector.m_z - m_deviceOrientation.m_earthVector.m_z * m_deviceOrientation.m_forwardsVector.m_y);
                m_deviceOrientation.m_sidewaysVector.m_y = (m_deviceOrientation.m_earthVector.m_z * m_deviceOrientation.m_forwardsVector.m_x - m_deviceOrientation.m_earthVector.m_x * m_deviceOrientation.m_forwardsVector.m_z);
                m_deviceOrientation.m_sidewaysVector.m_z = (m_deviceOrientation.m_earthVector.m_x * m_deviceOrientation.m_forwardsVector.m_y - m_deviceOrientation.m_earthVector.m_y * m_deviceOrientation.m_forwardsVector.m_x);
                
                Log.Verbose("DIRECTION_FROM_ACCEL_SUCCESS");
                Log.Verbose(m_deviceOrientation.ToString());

                return Result.DIRECTION_FROM_ACCEL_SUCCESS;
            }

            // On failure the orientation may hold an earth vector but never forwards, sideways or
            // quality from this run. The straight samples are logged with Serilog's @
            // destructuring operator.
            Log.Verbose("DIRECTION_FROM_ACCEL_FAILURE");
            Log.Verbose(m_deviceOrientation.ToString());
            Log.Verbose(m_failureCause.ToString());
            Log.Verbose("straightAccel START");
            Log.Verbose("{@StraightAccel}", straightAccel);
            Log.Verbose("straightAccel END");

            return Result.DIRECTION_FROM_ACCEL_FAILURE;
        }

        //***************************************************************************
        public DeviceOrientation GetCalculatedOrientation()
        {
            // Returns a copy so callers cannot change the stored orientation.
            return new DeviceOrientation(m_deviceOrientation);
        }

        //***************************************************************************
        public Result GetEarthVector(ref double x, ref double y, ref double z)
        {
            // Copies the stored earth vector out, widening float to double. An all-zero vector is
            // reported as failure, yet the zeros are still written to x, y and z, so callers must
            // check the result rather than the values.
            Result result = Result.DIRECTION_FROM_ACCEL_SUCCESS;
            if (m_deviceOrientation != null)
            {
                if ((m_deviceOrientation.m_earthVector.m_x == 0) && (m_deviceOrientation.m_earthVector.m_y == 0) &&
                    (m_deviceOrientation.m_earthVector.m_z == 0))
                {
                    result = Result.DIRECTION_FROM_ACCEL_FAILURE;
                }
                x = m_deviceOrientation.m_earthVector.m_x;
                y = m_deviceOrientation.m_earthVector.m_y;
                z = m_deviceOrientation.m_earthVector.m_z;
            }
            else {
                result = Result.DIRECTION_FROM_ACCEL_FAILURE;
            }
            return result;
        }

        //***************************************************************************
        public Result GetForwardsVector(ref double x, ref double y, ref double z)
        {
            // Same pattern as GetEarthVector, applied to the forwards vector, which FindDirection
            // writes only on success.
            Result result = Result.DIRECTION_FROM_ACCEL_SUCCESS;
            if (m_deviceOrientation != null)
            {
                if ((m_deviceOrientation.m_forwardsVector.m_x == 0) && (m_deviceOrientation.m_forwardsVector.m_y == 0) &&
                    (m_deviceOrientation.m_forwardsVector.m_z == 0))
                {
                    result = Result.DIRECTION_FROM_ACCEL_FAILURE;
                }
                x = m_deviceOrientation.m_forwardsVector.m_x;
                y = m_deviceOrientation.m_forwardsVector.m_y;
                z = m_deviceOrientation.m_forwardsVector.m_z;
            }
            else
            {
                result = Result.DIRECTION_FROM_ACCEL_FAILURE;
            }
            return result;
        }
    }
}
