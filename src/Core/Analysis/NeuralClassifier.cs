/*
 * Implements a fully connected feed-forward classifier that turns a numeric feature vector into
 * softmax class probabilities and reports a benign/malware result. Weights are stored per layer as
 * [input][output] jagged arrays, and ForwardPass, BackwardPass and the batch-norm, dropout and
 * velocity arrays all share the same layer index. Train rebuilds the network from its config and
 * runs per-sample momentum SGD with shuffling, stepped learning-rate decay and validation-based
 * early stopping, then clears the training flag so Predict uses running statistics and no dropout.
 * SaveWeights and LoadWeights share one binary layout, and LoadWeights validates a whole file into
 * a separate instance before swapping its arrays in. The parameterless constructor builds a fixed
 * 80-128-64-32-2 network whose weights come from repeating pattern tables.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Quarivio.Core.Analysis
{
    /// <summary>
    /// Instances are stateful and not reentrant: ForwardPass writes running statistics and dropout
    /// masks, and Predict resets the training flag.
    /// </summary>
    public class NeuralClassifier
    {
        /// <summary>
        /// Indexed [layer][input unit][output unit]. Layer l connects _layerSizes[l] inputs to
        /// _layerSizes[l + 1] outputs.
        /// </summary>
        private double[][][] _weights;
        private double[][] _biases;
        /// <summary>
        /// Momentum buffers with the same shapes as _weights and _biases. BackwardPass adds them to
        /// the parameters on every update. They start at zero after InitializeWeights and are not
        /// saved to disk.
        /// </summary>
        private double[][][] _velocityW;
        private double[][] _velocityB;
        /// <summary>
        /// Per-layer, per-unit scale and shift applied after normalization. ForwardPass only
        /// normalizes hidden layers, but InitializeWeights allocates entries for every layer and
        /// the file format stores all of them.
        /// </summary>
        private double[][] _batchNormGamma;
        private double[][] _batchNormBeta;
        /// <summary>
        /// Exponential moving averages updated in training mode and used in inference mode by
        /// BatchNormForward.
        /// </summary>
        private double[][] _runningMean;
        private double[][] _runningVariance;
        /// <summary>
        /// Unit count per layer, input first and class count last. Every array above is sized from
        /// it, so it must be replaced together with them.
        /// </summary>
        private int[] _layerSizes;
        private string _activation;
        /// <summary>
        /// Switches BatchNormForward between batch statistics and running statistics, and turns
        /// dropout on or off in ApplyDropout and BackwardPass.
        /// </summary>
        private bool _isTraining;
        /// <summary>
        /// A fixed seed of 42 makes weight initialization, dropout and shuffling repeat exactly for
        /// the same sequence of calls.
        /// </summary>
        private Random _rng;
        private double _dropoutRate;
        /// <summary>
        /// Holds the keep/drop decision for each hidden unit from the latest ApplyDropout call.
        /// BackwardPass reads mask layer - 1 to zero the matching deltas.
        /// </summary>
        private bool[][] _dropoutMask;
        /// <summary>
        /// Predict checks this flag. InitializeWeights sets it, and so does a successful
        /// LoadWeights.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Builds the fixed default network. The dropout rate of 0.3 only matters if Train is later
        /// called with a config that keeps it.
        /// </summary>
        public NeuralClassifier()
        {
            _rng = new Random(42);
            _isTraining = false;
            _dropoutRate = 0.3;
            _initialized = false;
            InitializeDefaultModel();
        }

        /// <summary>
        /// The network gets random initial weights. Predict works at once but gives untrained
        /// results until Train or LoadWeights replaces the parameters.
        /// </summary>
        public NeuralClassifier(NeuralNetworkConfig config)
        {
            _rng = new Random(42);
            _isTraining = false;
            _dropoutRate = config.DropoutRate;
            _activation = config.Activation;
            // Clones the array so that later changes to config.LayerSizes do not change this
            // network's shape.
            _layerSizes = (int[])config.LayerSizes.Clone();
            InitializeWeights();
        }

        /// <summary>
        /// Allocates every per-layer array for the current _layerSizes, which discards any previous
        /// parameters. Weights are drawn from a scaled normal distribution; biases, shifts and
        /// running means start at 0, and scales and running variances start at 1.
        /// </summary>
        private void InitializeWeights()
        {
            int totalLayers = _layerSizes.Length;
            _weights = new double[totalLayers - 1][][];
            _biases = new double[totalLayers - 1][];
            _velocityW = new double[totalLayers - 1][][];
            _velocityB = new double[totalLayers - 1][];
            _batchNormGamma = new double[totalLayers - 1][];
            _batchNormBeta = new double[totalLayers - 1][];
            _runningMean = new double[totalLayers - 1][];
            _runningVariance = new double[totalLayers - 1][];
            _dropoutMask = new bool[totalLayers - 1][];

            for (int layer = 0; layer < totalLayers - 1; layer++)
            {
                int inputSize = _layerSizes[layer];
                int outputSize = _layerSizes[layer + 1];

                _weights[layer] = new double[inputSize][];
                _velocityW[layer] = new double[inputSize][];
                // The spread is sqrt(2 / fan-in) for rectifier activations and sqrt(2 / (fan-in +
                // fan-out)) otherwise. For example, 80 inputs under relu give sqrt(0.025) ≈ 0.158.
                double stddev;
                if (_activation == "relu" || _activation == "leakyrelu")
                    stddev = Math.Sqrt(2.0 / inputSize);
                else
                    stddev = Math.Sqrt(2.0 / (inputSize + outputSize));

                for (int i = 0; i < inputSize; i++)
                {
                    _weights[layer][i] = new double[outputSize];
                    _velocityW[layer][i] = new double[outputSize];
                    for (int j = 0; j < outputSize; j++)
                    {
                        _weights[layer][i][j] = NextGaussian() * stddev;
                        _velocityW[layer][i][j] = 0;
                    }
                }

                _biases[layer] = new double[outputSize];
                _velocityB[layer] = new double[outputSize];
                _batchNormGamma[layer] = new double[outputSize];
                _batchNormBeta[layer] = new double[outputSize];
                _runningMean[layer] = new double[outputSize];
                _runningVariance[layer] = new double[outputSize];
                _dropoutMask[layer] = new bool[outputSize];

                for (int j = 0; j < outputSize; j++)
                {
                    _biases[layer][j] = 0.0;
                    _velocityB[layer][j] = 0.0;
                    // Scale 1, shift 0 and running variance 1 make inference-mode normalization an
                    // identity, up to epsilon, until training changes them.
                    _batchNormGamma[layer][j] = 1.0;
                    _batchNormBeta[layer][j] = 0.0;
                    _runningMean[layer][j] = 0.0;
                    _runningVariance[layer][j] = 1.0;
                }
            }

            _initialized = true;
        }

        /// <summary>
        /// Box–Muller transform returning one standard-normal sample. Using 1 - NextDouble keeps u1
        /// in (0, 1], so Math.Log never sees zero.
        /// </summary>
        private double NextGaussian()
        {
            double u1 = 1.0 - _rng.NextDouble();
            double u2 = 1.0 - _rng.NextDouble();
            return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2);
        }

        /// <summary>
        /// Computes the transpose of the matrix times the vector, matching the [input][output]
        /// weight layout: result[j] = sum over i of matrix[i][j] * vector[i]. With a 3×2 matrix the
        /// input has length 3 and the result has length 2. Assumes at least one row.
        /// </summary>
        private double[] MatVecMul(double[][] matrix, double[] vector)
        {
            int rows = matrix.Length;
            int cols = matrix[0].Length;
            var result = new double[cols];
            for (int j = 0; j < cols; j++)
            {
                double sum = 0;
                for (int i = 0; i < rows; i++)
                    sum += matrix[i][j] * vector[i];
                result[j] = sum;
            }
            return result;
        }

        /// <summary>
        /// Standard row-by-column product of an aRows×aCols matrix and a matrix with bCols columns;
        /// b must have aCols rows.
        /// </summary>
        private double[][] MatMul(double[][] a, double[][] b)
        {
            int aRows = a.Length;
            int bCols = b[0].Length;
            int aCols = a[0].Length;
            var result = new double[aRows][];

            for (int i = 0; i < aRows; i++)
            {
                result[i] = new double[bCols];
                for (int j = 0; j < bCols; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < aCols; k++)
                        sum += a[i][k] * b[k][j];
                    result[i][j] = sum;
                }
            }
            return result;
        }

        /// <summary>
        /// Swaps the axes. BackwardPass uses it to read weights as [output][input].
        /// </summary>
        private double[][] Transpose(double[][] matrix)
        {
            int rows = matrix.Length;
            int cols = matrix[0].Length;
            var result = new double[cols][];

            for (int j = 0; j < cols; j++)
            {
                result[j] = new double[rows];
                for (int i = 0; i < rows; i++)
                    result[j][i] = matrix[i][j];
            }
            return result;
        }

        private double[] VecAdd(double[] a, double[] b)
        {
            var result = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
                result[i] = a[i] + b[i];
            return result;
        }

        private double[] VecSub(double[] a, double[] b)
        {
            var result = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
                result[i] = a[i] - b[i];
            return result;
        }

        private double[] VecScale(double[] a, double scalar)
        {
            var result = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
                result[i] = a[i] * scalar;
            return result;
        }

        private double[] ElementWiseMul(double[] a, double[] b)
        {
            var result = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
                result[i] = a[i] * b[i];
            return result;
        }

        /// <summary>
        /// Builds an a.Length × b.Length matrix with result[i][j] = a[i] * b[j].
        /// </summary>
        private double[][] OuterProduct(double[] a, double[] b)
        {
            var result = new double[a.Length][];
            for (int i = 0; i < a.Length; i++)
            {
                result[i] = new double[b.Length];
                for (int j = 0; j < b.Length; j++)
                    result[i][j] = a[i] * b[j];
            }
            return result;
        }

        /// <summary>
        /// An unrecognized activation name falls back to relu, so a mistyped name still gives a
        /// working network.
        /// </summary>
        private double[] ApplyActivation(double[] z, string activation)
        {
            var result = new double[z.Length];
            switch (activation)
            {
                case "relu":
                    for (int i = 0; i < z.Length; i++)
                        result[i] = z[i] > 0 ? z[i] : 0.0;
                    break;
                case "leakyrelu":
                    for (int i = 0; i < z.Length; i++)
                        result[i] = z[i] > 0 ? z[i] : 0.01 * z[i];
                    break;
                case "sigmoid":
                    for (int i = 0; i < z.Length; i++)
                    {
                        // Clamps the input to ±500 so Math.Exp cannot overflow. At that size the
                        // sigmoid is already 0 or 1 in double precision.
                        double x = Math.Max(-500.0, Math.Min(500.0, z[i]));
                        result[i] = 1.0 / (1.0 + Math.Exp(-x));
                    }
                    break;
                case "tanh":
                    for (int i = 0; i < z.Length; i++)
                        result[i] = Math.Tanh(z[i]);
                    break;
                default:
                    for (int i = 0; i < z.Length; i++)
                        result[i] = z[i] > 0 ? z[i] : 0.0;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Takes activation outputs, not pre-activations, because each derivative here can be
        /// written in terms of the output: a(1 - a) for sigmoid and 1 - a² for tanh. For relu, a
        /// &gt; 0 exactly when the input was &gt; 0.
        /// </summary>
        private double[] ApplyActivationDerivative(double[] a, string activation)
        {
            var result = new double[a.Length];
            switch (activation)
            {
                case "relu":
                    for (int i = 0; i < a.Length; i++)
                        result[i] = a[i] > 0 ? 1.0 : 0.0;
                    break;
                case "leakyrelu":
                    for (int i = 0; i < a.Length; i++)
                        result[i] = a[i] > 0 ? 1.0 : 0.01;
                    break;
                case "sigmoid":
                    for (int i = 0; i < a.Length; i++)
                        result[i] = a[i] * (1.0 - a[i]);
                    break;
                case "tanh":
                    for (int i = 0; i < a.Length; i++)
                        result[i] = 1.0 - a[i] * a[i];
                    break;
                default:
                    for (int i = 0; i < a.Length; i++)
                        result[i] = a[i] > 0 ? 1.0 : 0.0;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Subtracting the maximum before exponentiating prevents overflow without changing the
        /// result. For example, {1000, 999} becomes exp of {0, -1} = {1, 0.368}, which normalizes
        /// to {0.731, 0.269}. Requires at least one element.
        /// </summary>
        private double[] Softmax(double[] z)
        {
            double maxVal = z[0];
            for (int i = 1; i < z.Length; i++)
            {
                if (z[i] > maxVal) maxVal = z[i];
            }

            var expValues = new double[z.Length];
            double sumExp = 0.0;
            for (int i = 0; i < z.Length; i++)
            {
                expValues[i] = Math.Exp(z[i] - maxVal);
                sumExp += expValues[i];
            }

            for (int i = 0; i < z.Length; i++)
                expValues[i] /= sumExp;

            return expValues;
        }

        /// <summary>
        /// Normalizes within one vector: the mean and variance are taken across the units of this
        /// single sample, not across a batch.
        /// </summary>
        private double[] BatchNormForward(double[] z, int layerIndex)
        {
            var normalized = new double[z.Length];
            double epsilon = 1e-5;

            // In training mode the same scalar mean and variance are blended into every unit's
            // running entry. In inference mode each unit uses its own running entry.
            if (_isTraining)
            {
                double mean = 0.0;
                for (int i = 0; i < z.Length; i++)
                    mean += z[i];
                mean /= z.Length;

                double variance = 0.0;
                for (int i = 0; i < z.Length; i++)
                    variance += (z[i] - mean) * (z[i] - mean);
                variance /= z.Length;

                // With momentum 0.1, a running mean of 0 and a sample mean of 2 becomes 0.9 × 0 +
                // 0.1 × 2 = 0.2.
                double momentum = 0.1;
                for (int i = 0; i < z.Length && i < _runningMean[layerIndex].Length; i++)
                {
                    _runningMean[layerIndex][i] = (1 - momentum) * _runningMean[layerIndex][i] + momentum * mean;
                    _runningVariance[layerIndex][i] = (1 - momentum) * _runningVariance[layerIndex][i] + momentum * variance;
                }

                for (int i = 0; i < z.Length; i++)
                {
                    double xn = (z[i] - mean) / Math.Sqrt(variance + epsilon);
                    // If z is longer than the parameter arrays, the extra positions reuse index 0
                    // instead of going out of range.
                    int gammaIdx = i < _batchNormGamma[layerIndex].Length ? i : 0;
                    normalized[i] = _batchNormGamma[layerIndex][gammaIdx] * xn + _batchNormBeta[layerIndex][gammaIdx];
                }
            }
            else
            {
                // If the running variance is 0, epsilon keeps the division finite.
                for (int i = 0; i < z.Length; i++)
                {
                    int rIdx = i < _runningMean[layerIndex].Length ? i : 0;
                    double xn = (z[i] - _runningMean[layerIndex][rIdx]) / Math.Sqrt(_runningVariance[layerIndex][rIdx] + epsilon);
                    int gammaIdx = i < _batchNormGamma[layerIndex].Length ? i : 0;
                    normalized[i] = _batchNormGamma[layerIndex][gammaIdx] * xn + _batchNormBeta[layerIndex][gammaIdx];
                }
            }

            return normalized;
        }

        /// <summary>
        /// Inverted dropout: kept units are divided by the keep probability so the expected
        /// activation matches inference. The input array is returned unchanged outside training or
        /// when the rate is 0 or less.
        /// </summary>
        private double[] ApplyDropout(double[] a, int layerIndex)
        {
            if (!_isTraining || _dropoutRate <= 0) return a;

            var result = new double[a.Length];
            // For example, a rate of 0.3 gives keepProb 0.7, so a kept value of 1.4 becomes 2.0
            // and a dropped value becomes 0.
            double keepProb = 1.0 - _dropoutRate;

            if (_dropoutMask[layerIndex] == null || _dropoutMask[layerIndex].Length != a.Length)
            {
                _dropoutMask[layerIndex] = new bool[a.Length];
            }

            for (int i = 0; i < a.Length; i++)
            {
                // The mask is stored so that BackwardPass can block gradients through the same
                // units that were dropped in this forward pass.
                _dropoutMask[layerIndex][i] = _rng.NextDouble() < keepProb;
                result[i] = _dropoutMask[layerIndex][i] ? a[i] / keepProb : 0.0;
            }

            return result;
        }

        /// <summary>
        /// Returns the activation of every layer, input first, because BackwardPass needs all of
        /// them. The output array has the same length as _layerSizes.
        /// </summary>
        private double[][] ForwardPass(double[] input)
        {
            int totalLayers = _layerSizes.Length;
            var activations = new double[totalLayers][];
            // Copies the input so the returned activations do not alias the caller's array.
            activations[0] = (double[])input.Clone();

            for (int layer = 0; layer < totalLayers - 1; layer++)
            {
                var z = VecAdd(MatVecMul(_weights[layer], activations[layer]), _biases[layer]);

                // Each hidden layer runs affine map, then normalization, then activation, then
                // dropout. The final layer goes straight to softmax with no normalization or
                // dropout.
                if (layer < totalLayers - 2)
                {
                    z = BatchNormForward(z, layer);
                    activations[layer + 1] = ApplyActivation(z, _activation ?? "relu");
                    activations[layer + 1] = ApplyDropout(activations[layer + 1], layer);
                }
                else
                {
                    activations[layer + 1] = Softmax(z);
                }
            }

            return activations;
        }

        /// <summary>
        /// Clamps the predicted probability to [1e-15, 1 - 1e-15], so a probability of 0 costs
        /// about -ln(1e-15) ≈ 34.5 instead of infinity. label must be a valid index into predicted.
        /// </summary>
        private double CrossEntropyLoss(double[] predicted, int label)
        {
            double epsilon = 1e-15;
            return -Math.Log(Math.Max(epsilon, Math.Min(1.0 - epsilon, predicted[label])));
        }

        /// <summary>
        /// Mean squared error against a one-hot target. For example, predicted {0.8, 0.2} with
        /// label 0 gives ((-0.2)² + 0.2²) / 2 = 0.04.
        /// </summary>
        private double MSELoss(double[] predicted, int label)
        {
            var target = new double[predicted.Length];
            target[label] = 1.0;
            double loss = 0.0;
            for (int i = 0; i < predicted.Length; i++)
            {
                double diff = predicted[i] - target[i];
                loss += diff * diff;
            }
            return loss / predicted.Length;
        }

        /// <summary>
        /// Backpropagates one sample and updates every weight and bias immediately, so there is no
        /// gradient accumulation across a batch. The normalization step is not differentiated;
        /// deltas pass straight from the activation to the affine output.
        /// </summary>
        private void BackwardPass(double[][] activations, int label, double learningRate, double momentum, double weightDecay)
        {
            int totalLayers = _layerSizes.Length;

            var deltas = new double[totalLayers][];
            var softmaxOutput = activations[totalLayers - 1];
            var target = new double[softmaxOutput.Length];
            target[label] = 1.0;

            // Softmax combined with cross-entropy gives an output delta of prediction minus
            // one-hot target. For example, {0.7, 0.3} with label 1 gives {0.7, -0.7}.
            deltas[totalLayers - 1] = VecSub(softmaxOutput, target);

            // Stops at layer 1 because the input layer has no parameters, so deltas[0] is never
            // needed.
            for (int layer = totalLayers - 2; layer >= 1; layer--)
            {
                // wT[j][i] equals _weights[layer][i][j], so the sum below is each hidden unit's
                // weighted share of the next layer's deltas.
                var wT = Transpose(_weights[layer]);
                var propagated = new double[_layerSizes[layer]];
                for (int i = 0; i < _layerSizes[layer]; i++)
                {
                    double sum = 0;
                    for (int j = 0; j < deltas[layer + 1].Length; j++)
                        sum += wT[j][i] * deltas[layer + 1][j];
                    propagated[i] = sum;
                }

                // Uses the stored activations, which already include dropout scaling. For
                // relu-type derivatives only the sign matters, so the scaling has no effect there.
                var actDeriv = ApplyActivationDerivative(activations[layer], _activation ?? "relu");
                deltas[layer] = ElementWiseMul(propagated, actDeriv);

                // Forward dropout for hidden layer `layer` was recorded under mask index layer -
                // 1, because ForwardPass stores the mask for activations[layer + 1] at index
                // layer.
                if (_isTraining && _dropoutRate > 0 && _dropoutMask[layer - 1] != null)
                {
                    for (int i = 0; i < deltas[layer].Length; i++)
                    {
                        if (i < _dropoutMask[layer - 1].Length && !_dropoutMask[layer - 1][i])
                            deltas[layer][i] = 0.0;
                    }
                }
            }

            // Weight gradient = input activation × output delta, plus L2 decay. Biases get no
            // decay.
            for (int layer = 0; layer < totalLayers - 1; layer++)
            {
                for (int i = 0; i < _weights[layer].Length; i++)
                {
                    for (int j = 0; j < _weights[layer][i].Length; j++)
                    {
                        double gradient = activations[layer][i] * deltas[layer + 1][j];
                        gradient += weightDecay * _weights[layer][i][j];

                        // Momentum SGD: velocity = momentum × velocity - learningRate × gradient,
                        // then the weight moves by the velocity. With momentum 0.9, velocity 0.1,
                        // learning rate 0.01 and gradient 2, the new velocity is 0.09 - 0.02 =
                        // 0.07.
                        _velocityW[layer][i][j] = momentum * _velocityW[layer][i][j] - learningRate * gradient;
                        _weights[layer][i][j] += _velocityW[layer][i][j];
                    }
                }

                for (int j = 0; j < _biases[layer].Length; j++)
                {
                    double gradient = deltas[layer + 1][j];
                    _velocityB[layer][j] = momentum * _velocityB[layer][j] - learningRate * gradient;
                    _biases[layer][j] += _velocityB[layer][j];
                }
            }
        }

        /// <summary>
        /// Retrains from scratch: the network is rebuilt from config, so earlier weights, including
        /// the default model, are discarded. labels must hold valid class indices below the last
        /// layer size and be at least as long as features.
        /// </summary>
        public void Train(double[][] features, int[] labels, NeuralNetworkConfig config)
        {
            // Empty or null data leaves the model untouched. A null config is replaced with
            // NeuralNetworkConfig's defaults.
            if (features == null || labels == null || features.Length == 0) return;
            if (config == null) config = new NeuralNetworkConfig();

            _activation = config.Activation ?? "relu";
            _dropoutRate = config.DropoutRate;

            // The input width is taken from the first sample and written back into the caller's
            // config.LayerSizes array before it is cloned.
            int inputFeatures = features[0].Length;
            config.LayerSizes[0] = inputFeatures;
            _layerSizes = (int[])config.LayerSizes.Clone();
            InitializeWeights();

            int numSamples = features.Length;
            // Truncates toward zero. For example, 100 samples with a split of 0.2 give 20
            // validation and 80 training samples; 3 samples with 0.2 give none for validation,
            // which disables early stopping.
            int validationSize = (int)(numSamples * config.ValidationSplit);
            int trainSize = numSamples - validationSize;

            var indices = Enumerable.Range(0, numSamples).ToArray();
            // The split is random but fixed for the whole run. Only the training order is
            // reshuffled each epoch.
            Shuffle(indices);

            var trainFeatures = new double[trainSize][];
            var trainLabels = new int[trainSize];
            var validFeatures = new double[validationSize][];
            var validLabels = new int[validationSize];

            for (int i = 0; i < trainSize; i++)
            {
                trainFeatures[i] = features[indices[i]];
                trainLabels[i] = labels[indices[i]];
            }
            for (int i = 0; i < validationSize; i++)
            {
                validFeatures[i] = features[indices[trainSize + i]];
                validLabels[i] = labels[indices[trainSize + i]];
            }

            // Starting from double.MaxValue makes the first validation loss always count as an
            // improvement.
            double bestValLoss = double.MaxValue;
            int patienceCounter = 0;
            int patience = config.EarlyStoppingPatience;

            double currentLR = config.LearningRate;
            double[][][] bestWeights = null;
            double[][] bestBiases = null;

            for (int epoch = 0; epoch < config.MaxEpochs; epoch++)
            {
                _isTraining = true;

                // Stepped decay that skips epoch 0. For example, a step size of 10 and a decay of
                // 0.5 halve the rate at epochs 10, 20 and so on.
                if (config.LearningRateStepSize > 0 && epoch > 0 && epoch % config.LearningRateStepSize == 0)
                {
                    currentLR *= config.LearningRateDecay;
                }

                var epochIndices = Enumerable.Range(0, trainSize).ToArray();
                Shuffle(epochIndices);

                double totalLoss = 0.0;
                int batchCount = 0;

                // BatchSize only sets how samples are grouped; each sample still updates the
                // weights on its own inside BackwardPass. A BatchSize of 0 or less would keep
                // batchStart from advancing.
                for (int batchStart = 0; batchStart < trainSize; batchStart += config.BatchSize)
                {
                    int batchEnd = Math.Min(batchStart + config.BatchSize, trainSize);

                    for (int i = batchStart; i < batchEnd; i++)
                    {
                        int idx = epochIndices[i];
                        var input = trainFeatures[idx];

                        // Rows whose width differs from the first sample's are zero-padded or
                        // truncated to the network's input width.
                        if (input.Length != _layerSizes[0])
                        {
                            var fixedInput = new double[_layerSizes[0]];
                            Array.Copy(input, fixedInput, Math.Min(input.Length, _layerSizes[0]));
                            input = fixedInput;
                        }

                        var activations = ForwardPass(input);
                        double loss = CrossEntropyLoss(activations[activations.Length - 1], trainLabels[idx]);
                        totalLoss += loss;

                        BackwardPass(activations, trainLabels[idx], currentLR, config.Momentum, config.WeightDecay);
                    }

                    batchCount++;
                }

                totalLoss /= trainSize;

                // Validation runs in inference mode, using running statistics and no dropout.
                // _isTraining is switched back on at the start of the next epoch.
                if (validationSize > 0)
                {
                    _isTraining = false;
                    double validLoss = 0.0;
                    for (int i = 0; i < validationSize; i++)
                    {
                        var valInput = validFeatures[i];
                        if (valInput.Length != _layerSizes[0])
                        {
                            var fixedInput = new double[_layerSizes[0]];
                            Array.Copy(valInput, fixedInput, Math.Min(valInput.Length, _layerSizes[0]));
                            valInput = fixedInput;
                        }

                        var valActivations = ForwardPass(valInput);
                        validLoss += CrossEntropyLoss(valActivations[valActivations.Length - 1], validLabels[i]);
                    }
                    validLoss /= validationSize;

                    // Each improvement snapshots deep copies of the weights and biases.
                    // Normalization parameters and running statistics are not part of the
                    // snapshot.
                    if (validLoss < bestValLoss)
                    {
                        bestValLoss = validLoss;
                        patienceCounter = 0;
                        bestWeights = CloneWeights(_weights);
                        bestBiases = CloneBiases(_biases);
                    }
                    else
                    {
                        patienceCounter++;
                        // The best snapshot is restored only when patience runs out. If MaxEpochs
                        // ends first, the latest weights stay in place. With a patience of 0 or
                        // less, the first non-improving epoch stops training.
                        if (patienceCounter >= patience)
                        {
                            if (bestWeights != null)
                            {
                                _weights = bestWeights;
                                _biases = bestBiases;
                            }
                            break;
                        }
                    }
                }
            }

            // Leaves the model in inference mode so that Predict and later ForwardPass calls do
            // not change the running statistics or apply dropout.
            _isTraining = false;
        }

        /// <summary>
        /// Deep copy down to each row, so later training updates cannot change the snapshot.
        /// </summary>
        private double[][][] CloneWeights(double[][][] weights)
        {
            var clone = new double[weights.Length][][];
            for (int l = 0; l < weights.Length; l++)
            {
                clone[l] = new double[weights[l].Length][];
                for (int i = 0; i < weights[l].Length; i++)
                {
                    clone[l][i] = (double[])weights[l][i].Clone();
                }
            }
            return clone;
        }

        private double[][] CloneBiases(double[][] biases)
        {
            var clone = new double[biases.Length][];
            for (int l = 0; l < biases.Length; l++)
            {
                clone[l] = (double[])biases[l].Clone();
            }
            return clone;
        }

        /// <summary>
        /// Output index 0 is read as benign and index 1 as malware. Any further outputs are
        /// ignored.
        /// </summary>
        public ClassificationResult Predict(double[] features)
        {
            // An uninitialized model returns a neutral 0.5 probability with zero confidence
            // instead of throwing.
            if (!_initialized || _weights == null)
            {
                return new ClassificationResult
                {
                    MalwareProbability = 0.5,
                    Confidence = 0.0,
                    PredictedClass = "unknown"
                };
            }

            // Forces inference mode, so calling Predict in the middle of training changes how
            // later training forward passes behave.
            _isTraining = false;

            double[] input = features;
            // The input is padded with zeros or truncated to the trained width, so vectors of the
            // wrong length still get a prediction.
            if (input.Length != _layerSizes[0])
            {
                var fixedInput = new double[_layerSizes[0]];
                Array.Copy(input, fixedInput, Math.Min(input.Length, _layerSizes[0]));
                input = fixedInput;
            }

            var activations = ForwardPass(input);
            var output = activations[activations.Length - 1];

            var result = new ClassificationResult();

            // Ties go to benign here because of the strict >, while EvaluateAccuracy counts
            // exactly 0.5 as malware.
            if (output.Length >= 2)
            {
                result.ClassProbabilities["benign"] = output[0];
                result.ClassProbabilities["malware"] = output[1];
                result.MalwareProbability = output[1];
                result.PredictedClass = output[1] > output[0] ? "malware" : "benign";
            }
            else if (output.Length == 1)
            {
                result.MalwareProbability = output[0];
                result.ClassProbabilities["malware"] = output[0];
                result.ClassProbabilities["benign"] = 1.0 - output[0];
                result.PredictedClass = output[0] >= 0.5 ? "malware" : "benign";
            }

            // Maps the distance from 0.5 onto [0, 1]. For example, a malware probability of 0.9
            // gives |0.4| × 2 = 0.8, and 0.5 gives 0.
            result.Confidence = Math.Abs(result.MalwareProbability - 0.5) * 2;

            return result;
        }

        /// <summary>
        /// Writes, in order: the layer count, each layer size, the activation as a length-prefixed
        /// string, the dropout rate, every weight row by row for each layer, every bias, and then
        /// for each unit its scale, shift, running mean and running variance side by side.
        /// LoadWeights expects exactly this order. Momentum buffers are not written. An existing
        /// file is overwritten.
        /// </summary>
        public void SaveWeights(string path)
        {
            using (var writer = new BinaryWriter(File.Open(path, FileMode.Create)))
            {
                writer.Write(_layerSizes.Length);
                for (int i = 0; i < _layerSizes.Length; i++)
                    writer.Write(_layerSizes[i]);

                // BinaryWriter.Write(string) writes a 7-bit variable-length byte count followed by
                // UTF-8 bytes, which ReadBoundedString parses.
                writer.Write(_activation ?? "relu");
                writer.Write(_dropoutRate);

                for (int l = 0; l < _weights.Length; l++)
                {
                    for (int i = 0; i < _weights[l].Length; i++)
                    {
                        for (int j = 0; j < _weights[l][i].Length; j++)
                        {
                            writer.Write(_weights[l][i][j]);
                        }
                    }
                }

                for (int l = 0; l < _biases.Length; l++)
                {
                    for (int j = 0; j < _biases[l].Length; j++)
                    {
                        writer.Write(_biases[l][j]);
                    }
                }

                for (int l = 0; l < _batchNormGamma.Length; l++)
                {
                    for (int j = 0; j < _batchNormGamma[l].Length; j++)
                    {
                        writer.Write(_batchNormGamma[l][j]);
                        writer.Write(_batchNormBeta[l][j]);
                        writer.Write(_runningMean[l][j]);
                        writer.Write(_runningVariance[l][j]);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole file into memory, checks the header limits and the exact payload size
        /// before any parameters are allocated, reads every value into a separate candidate
        /// instance, and copies candidate's arrays into this instance only once the whole file has
        /// passed. If any check throws, the current model is left unchanged.
        /// </summary>
        public void LoadWeights(string path)
        {
            // Passes 67108864 bytes (64 MiB) as the size limit, and all parsing below works on the
            // returned in-memory byte array.
            var bytes = FileAnalysisPathGuard.ReadStableRegularFile(path, 67108864);
            using (var memory = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(memory, new System.Text.UTF8Encoding(false, true), false))
            {
                // Accepts between 2 and 16 layers. Fewer than 2 would leave no weight layer.
                int layerCount = reader.ReadInt32();
                if (layerCount < 2 || layerCount > 16)
                    throw new InvalidDataException("Neural model layer count is outside the supported range.");
                var sizes = new int[layerCount];
                // Totals are kept in long and use checked arithmetic, so large widths are rejected
                // by the budget test instead of wrapping around.
                long totalNodes = 0;
                long weightCount = 0;
                for (int index = 0; index < layerCount; index++)
                {
                    int size = reader.ReadInt32();
                    if (size < 1 || size > 16384)
                        throw new InvalidDataException("Neural model layer width is outside the supported range.");
                    sizes[index] = size;
                    totalNodes = checked(totalNodes + size);
                    if (index > 0)
                        weightCount = checked(weightCount + (long)sizes[index - 1] * size);
                }
                // For example, widths {16384, 16384} are each allowed, but their 268,435,456
                // weights exceed the 2,000,000 budget.
                if (totalNodes > 65536 || weightCount > 2000000)
                    throw new InvalidDataException("Neural model exceeds the in-memory parameter budget.");
                // Only the four activation names that ApplyActivation implements are accepted, so
                // a loaded model never uses the relu fallback silently.
                string activation = ReadBoundedString(reader, 16);
                if (activation != "relu" && activation != "leakyrelu" && activation != "sigmoid" && activation != "tanh")
                    throw new InvalidDataException("Neural model activation is not supported.");
                double dropout = ReadFiniteDouble(reader, "dropout rate");
                if (dropout < 0 || dropout >= 1)
                    throw new InvalidDataException("Neural model dropout rate is outside [0, 1).");
                long biasCount = 0;
                for (int index = 1; index < sizes.Length; index++)
                    biasCount = checked(biasCount + sizes[index]);
                // Each non-input unit stores five doubles: bias, scale, shift, running mean and
                // running variance. For example, sizes {3, 4, 2} give 12 + 8 = 20 weights and 6
                // units, so 20 + 30 = 50 doubles, or 400 bytes.
                long doubleValueCount = checked(weightCount + 5 * biasCount);
                long expectedPayloadLength = checked(doubleValueCount * sizeof(double));
                // Comparing the remaining byte count with the expected count catches truncated or
                // oversized files before the read loops start.
                if (memory.Length - memory.Position != expectedPayloadLength)
                    throw new InvalidDataException("Neural model payload length does not match its architecture.");
                // The constructor allocates correctly shaped arrays and zeroed momentum buffers.
                // Its random weights are all overwritten by the loops below.
                var candidate = new NeuralClassifier(new NeuralNetworkConfig { LayerSizes = sizes, Activation = activation, DropoutRate = dropout });
                for (int layer = 0; layer < candidate._weights.Length; layer++)
                    for (int row = 0; row < candidate._weights[layer].Length; row++)
                        for (int column = 0; column < candidate._weights[layer][row].Length; column++)
                            candidate._weights[layer][row][column] = ReadFiniteDouble(reader, "weight");
                for (int layer = 0; layer < candidate._biases.Length; layer++)
                    for (int column = 0; column < candidate._biases[layer].Length; column++)
                        candidate._biases[layer][column] = ReadFiniteDouble(reader, "bias");
                for (int layer = 0; layer < candidate._batchNormGamma.Length; layer++)
                    for (int column = 0; column < candidate._batchNormGamma[layer].Length; column++)
                    {
                        candidate._batchNormGamma[layer][column] = ReadFiniteDouble(reader, "batch-normalization gamma");
                        candidate._batchNormBeta[layer][column] = ReadFiniteDouble(reader, "batch-normalization beta");
                        candidate._runningMean[layer][column] = ReadFiniteDouble(reader, "running mean");
                        candidate._runningVariance[layer][column] = ReadFiniteDouble(reader, "running variance");
                        // Negative variance would make the square root in BatchNormForward
                        // undefined. A variance of 0 is allowed because epsilon is added first.
                        if (candidate._runningVariance[layer][column] < 0)
                            throw new InvalidDataException("Neural model running variance cannot be negative.");
                    }
                // This check should always pass after the earlier length check; it stays as a
                // consistency guard.
                if (memory.Position != memory.Length)
                    throw new InvalidDataException("Neural model contains trailing data.");
                // Momentum buffers come from the candidate, so any training after loading restarts
                // momentum from zero.
                _layerSizes = candidate._layerSizes; _activation = candidate._activation; _dropoutRate = candidate._dropoutRate;
                _weights = candidate._weights; _biases = candidate._biases; _velocityW = candidate._velocityW; _velocityB = candidate._velocityB;
                _batchNormGamma = candidate._batchNormGamma; _batchNormBeta = candidate._batchNormBeta; _runningMean = candidate._runningMean;
                _runningVariance = candidate._runningVariance; _dropoutMask = candidate._dropoutMask; _initialized = true;
            }
        }

        /// <summary>
        /// Rejects NaN and ±infinity, which would otherwise spread through every later prediction.
        /// </summary>
        private static double ReadFiniteDouble(BinaryReader reader, string fieldName)
        {
            double value = reader.ReadDouble();
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new InvalidDataException($"Neural model {fieldName} must be finite.");
            return value;
        }

        /// <summary>
        /// Decodes the BinaryWriter string prefix: 7 bits per byte, low bits first, with the top
        /// bit set while more bytes follow. For example, the bytes 0xC8 0x01 give 0x48 + (1
        /// &lt;&lt; 7) = 200.
        /// </summary>
        private static string ReadBoundedString(BinaryReader reader, int maximumByteCount)
        {
            uint byteCount = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte next = reader.ReadByte();
                // On the fifth byte only the low four bits are allowed, so the length fits in 32
                // bits.
                if (shift == 28 && (next & 0xF0) != 0)
                    throw new InvalidDataException("Neural model string length is malformed.");
                byteCount |= (uint)(next & 0x7F) << shift;
                if ((next & 0x80) == 0)
                {
                    if (byteCount > maximumByteCount)
                        throw new InvalidDataException("Neural model string exceeds its byte limit.");
                    // ReadBytes returns fewer bytes at end of stream, so the length check below is
                    // what detects truncation.
                    byte[] utf8 = reader.ReadBytes(checked((int)byteCount));
                    if (utf8.Length != byteCount)
                        throw new EndOfStreamException("Neural model string is truncated.");
                    // The decoder is created with invalid-byte throwing enabled, so malformed
                    // UTF-8 raises an exception instead of being replaced.
                    return new System.Text.UTF8Encoding(false, true).GetString(utf8);
                }
            }
            throw new InvalidDataException("Neural model string length is malformed.");
        }

        /// <summary>
        /// Fisher–Yates shuffle: every permutation is equally likely, and the result is
        /// reproducible through the seeded _rng.
        /// </summary>
        private void Shuffle(int[] array)
        {
            for (int i = array.Length - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                int temp = array[i];
                array[i] = array[j];
                array[j] = temp;
            }
        }

        /// <summary>
        /// Replaces all weights from fixed pattern tables in place of random initialization, so
        /// every default instance gives identical predictions.
        /// </summary>
        private void InitializeDefaultModel()
        {
            // The 80 inputs fix the feature vector width. Predict pads or truncates other widths
            // to 80.
            _layerSizes = new int[] { 80, 128, 64, 32, 2 };
            _activation = "relu";
            InitializeWeights();

            SeedLayer(0, 80, 128, new double[] {
                0.12, -0.08, 0.15, -0.11, 0.09, -0.14, 0.07, -0.13, 0.10, -0.06,
                0.18, -0.05, 0.11, -0.16, 0.08, -0.09, 0.13, -0.07, 0.14, -0.12,
                -0.10, 0.16, -0.08, 0.11, -0.15, 0.06, -0.13, 0.09, -0.07, 0.17,
                0.05, -0.18, 0.12, -0.06, 0.14, -0.11, 0.08, -0.16, 0.10, -0.09
            });

            SeedLayer(1, 128, 64, new double[] {
                0.14, -0.10, 0.18, -0.07, 0.11, -0.15, 0.09, -0.12, 0.16, -0.08,
                -0.13, 0.06, -0.17, 0.10, -0.05, 0.15, -0.09, 0.12, -0.14, 0.08,
                0.07, -0.16, 0.13, -0.11, 0.05, -0.18, 0.10, -0.06, 0.17, -0.09,
                -0.08, 0.14, -0.12, 0.07, -0.15, 0.11, -0.06, 0.16, -0.10, 0.13
            });

            SeedLayer(2, 64, 32, new double[] {
                0.20, -0.14, 0.17, -0.09, 0.22, -0.11, 0.15, -0.18, 0.13, -0.16,
                -0.12, 0.19, -0.08, 0.21, -0.15, 0.10, -0.17, 0.14, -0.20, 0.11,
                0.16, -0.13, 0.18, -0.10, 0.12, -0.21, 0.09, -0.19, 0.15, -0.07,
                -0.14, 0.22, -0.11, 0.16, -0.18, 0.13, -0.09, 0.20, -0.12, 0.17
            });

            SeedOutputLayer();
            SetDefaultBiases();
        }

        /// <summary>
        /// Fills a weight layer by cycling through the pattern in row-major order, multiplied by a
        /// small position-dependent factor between 0.9 and 1.1.
        /// </summary>
        private void SeedLayer(int layerIndex, int inputSize, int outputSize, double[] seedPattern)
        {
            int patternLen = seedPattern.Length;
            for (int i = 0; i < inputSize && i < _weights[layerIndex].Length; i++)
            {
                for (int j = 0; j < outputSize && j < _weights[layerIndex][i].Length; j++)
                {
                    // For example, with 128 outputs and a 40-entry pattern, i = 0 and j = 1 gives
                    // idx 1 and a scale of 1 + 0.1 × sin(0.7) ≈ 1.064.
                    int idx = (i * outputSize + j) % patternLen;
                    double scale = 1.0 + 0.1 * Math.Sin(i * 0.3 + j * 0.7);
                    _weights[layerIndex][i][j] = seedPattern[idx] * scale;
                }
            }
        }

        /// <summary>
        /// Sets the last layer's two output columns from separate 32-entry tables, one per class,
        /// each multiplied by a factor within ±5%.
        /// </summary>
        private void SeedOutputLayer()
        {
            int layerIndex = _weights.Length - 1;
            int inputSize = _layerSizes[_layerSizes.Length - 2];
            int outputSize = _layerSizes[_layerSizes.Length - 1];

            double[] outputPattern0 = new double[] {
                0.25, -0.18, 0.12, -0.30, 0.22, -0.15, 0.28, -0.20, 0.17, -0.24,
                0.19, -0.26, 0.14, -0.21, 0.23, -0.16, 0.27, -0.13, 0.20, -0.29,
                -0.11, 0.31, -0.19, 0.15, -0.25, 0.18, -0.22, 0.13, -0.28, 0.21,
                0.16, -0.27
            };

            double[] outputPattern1 = new double[] {
                -0.22, 0.19, -0.14, 0.28, -0.17, 0.25, -0.21, 0.16, -0.30, 0.23,
                -0.15, 0.27, -0.20, 0.13, -0.26, 0.18, -0.24, 0.11, -0.29, 0.22,
                0.14, -0.31, 0.17, -0.12, 0.26, -0.19, 0.21, -0.16, 0.30, -0.18,
                -0.13, 0.25
            };

            // Only the first two output columns are written. With fewer than two outputs this
            // layer keeps its random weights.
            for (int i = 0; i < inputSize && i < _weights[layerIndex].Length; i++)
            {
                if (outputSize >= 2)
                {
                    _weights[layerIndex][i][0] = outputPattern0[i % outputPattern0.Length] * (1.0 + 0.05 * Math.Cos(i * 0.4));
                    _weights[layerIndex][i][1] = outputPattern1[i % outputPattern1.Length] * (1.0 + 0.05 * Math.Sin(i * 0.4));
                }
            }
        }

        /// <summary>
        /// Hidden biases follow a small sinusoid around fixed means, while the two output biases
        /// are set to +0.15 for index 0 and -0.15 for index 1.
        /// </summary>
        private void SetDefaultBiases()
        {
            var layer0Bias = GenerateBiasVector(128, 0.01, 0.003);
            var layer1Bias = GenerateBiasVector(64, 0.005, 0.002);
            var layer2Bias = GenerateBiasVector(32, 0.002, 0.001);
            // Predict reads index 0 as benign, so this pair raises the benign logit by 0.3
            // relative to malware before the weights contribute.
            var outputBias = new double[] { 0.15, -0.15 };

            double[][] biasLayers = new double[][] { layer0Bias, layer1Bias, layer2Bias, outputBias };

            for (int l = 0; l < _biases.Length && l < biasLayers.Length; l++)
            {
                int copyLen = Math.Min(_biases[l].Length, biasLayers[l].Length);
                Array.Copy(biasLayers[l], _biases[l], copyLen);
            }

            // Running statistics are reset to the identity (mean 0, variance 1), so inference-mode
            // normalization only subtracts 0 and divides by about 1.
            for (int l = 0; l < _runningMean.Length; l++)
            {
                for (int j = 0; j < _runningMean[l].Length; j++)
                {
                    _runningMean[l][j] = 0.0;
                    _runningVariance[l][j] = 1.0;
                }
            }
        }

        /// <summary>
        /// Produces mean + scale × sin(0.5i). For example, mean 0.01 and scale 0.003 give 0.01 at i
        /// = 0 and about 0.01144 at i = 1.
        /// </summary>
        private double[] GenerateBiasVector(int size, double mean, double scale)
        {
            var vec = new double[size];
            for (int i = 0; i < size; i++)
            {
                vec[i] = mean + scale * Math.Sin(i * 0.5);
            }
            return vec;
        }

        /// <summary>
        /// Labels are read as 1 for malware and 0 for benign. Returns the fraction in [0, 1], or 0
        /// for empty input.
        /// </summary>
        public double EvaluateAccuracy(double[][] features, int[] labels)
        {
            if (features == null || labels == null || features.Length == 0) return 0.0;

            int correct = 0;
            for (int i = 0; i < features.Length; i++)
            {
                var result = Predict(features[i]);
                // A probability of exactly 0.5 counts as malware here.
                int predictedLabel = result.MalwareProbability >= 0.5 ? 1 : 0;
                if (predictedLabel == labels[i])
                    correct++;
            }

            return (double)correct / features.Length;
        }

        /// <summary>
        /// Returns the live array, not a copy, so a caller's changes alter the model directly.
        /// Out-of-range indexes return null.
        /// </summary>
        public double[][] GetWeightMatrix(int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= _weights.Length) return null;
            return _weights[layerIndex];
        }

        public double[] GetBiasVector(int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= _biases.Length) return null;
            return _biases[layerIndex];
        }

        /// <summary>
        /// Returns a copy, so a caller cannot change the network's shape through it.
        /// </summary>
        public int[] GetLayerSizes()
        {
            return (int[])_layerSizes.Clone();
        }

        /// <summary>
        /// Counts weights as rows × the first row's width, plus biases. Normalization values are
        /// not included. For 80-128-64-32-2 this gives 10240 + 128 + 8192 + 64 + 2048 + 32 + 64 + 2
        /// = 20770.
        /// </summary>
        public int TotalParameters()
        {
            int total = 0;
            for (int l = 0; l < _weights.Length; l++)
            {
                total += _weights[l].Length * _weights[l][0].Length;
                total += _biases[l].Length;
            }
            return total;
        }
    }
}
