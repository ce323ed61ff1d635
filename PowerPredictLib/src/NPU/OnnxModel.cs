/*
 * Wraps an ONNX Runtime session for a power model loaded from a fixed path through the OpenVINO
 * NPU provider, shared through the settable static Instance. Run expands one feature vector into a
 * batch with GetAllInputs, packs it into a [batch,1,1,featureDim] float tensor with
 * InitInputTensor, and returns the first output as a flat float list. GetBias, GetWeight and
 * GetPowerWithoutAppByIndex probe the model with single all-zero or one-hot rows. Every query
 * needs LoadOnnxModel to have produced a session; Dispose clears it, after which IsModelValid
 * reports false and GetFeatureDim falls back to 0.
 */
using Logging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PowerPredictLib.NPU
{
    public class OnnxModel
    {

        /// <summary>
        /// Null until LoadOnnxModel succeeds, and again after a failed load or Dispose; every query
        /// method reads it.
        /// </summary>
        private InferenceSession inferenceSession;
        public OnnxModel()
        {

        }

        public void IsNormal()
        {

        }


        /// <summary>
        /// Requests the OpenVINO NPU provider; if the session cannot be created, the session stays
        /// null and IsModelValid returns false.
        /// </summary>
        public void LoadOnnxModel()
        {
            try
            {
                using SessionOptions so = new SessionOptions();
                so.AppendExecutionProvider_OpenVINO("NPU");
                inferenceSession = new InferenceSession(Constant.PYTHON_POWERPREDICTION_MODEL_PATH, so);
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logger.LogSeverity.Error, $"LoadOnnxModel Has An Exception :{ex.Message}.");
                inferenceSession = null;
            }
        }

        public bool IsModelValid()
        {
            return inferenceSession != null;
        }

        /// <summary>
        /// Reads the fourth dimension of the first input, matching the [batch,1,1,feature] tensor
        /// shape; returns 0 if no session exists.
        /// </summary>
        public int GetFeatureDim()
        {
            try
            {
                // The first entry of InputMetadata is taken as the model input; its shape must
                // have at least four dimensions.
                var keyValueFeildInfos = inferenceSession.InputMetadata.First();
                return keyValueFeildInfos.Value.Dimensions[3];
            }
            catch (Exception)
            {

            }
            // Also reached when the input has fewer than four dimensions, so a zero here makes
            // InitInputTensor give up and Run return an empty list.
            return 0;
        }

        public List<string> GetFeatureNames()
        {
            // The model's custom metadata holds a comma-separated list, e.g. "a,b,c" becomes
            // ["a","b","c"]; a missing key or session throws to the caller, since nothing here
            // catches.
            return inferenceSession.ModelMetadata.CustomMetadataMap["feature_names"].Split(',').ToList();
        }

        public string GetOnnxId()
        {
            var rs = string.Empty;
            // A missing "id" entry or a null session leaves the empty string as the result.
            try
            {
                rs = inferenceSession.ModelMetadata.CustomMetadataMap["id"];
            }
            catch (Exception)
            {

            }
            return rs;
        }

        /// <summary>
        /// Returns input.Length+1 rows; row 0 is the input with its first element forced to 1, and
        /// row k keeps only element k-1. E.g. [5,2,3] gives [1,2,3],[5,0,0],[0,2,0],[0,0,3].
        /// </summary>
        public double[][] GetAllInputs(double[] input)
        {
            double[][] inputs = new double[input.Length + 1][];
            // A copy, so forcing the first element to 1 does not change the caller's array.
            inputs[0] = input.Select(v => v).ToArray();
            inputs[0][0] = 1;
            // For two or more values this yields input.Length rows, exactly filling inputs[1..];
            // for a single value it yields one plain copy, so [5] gives [1] and [5]. An empty
            // array already throws at the line above.
            double[][] combinations = GenerateCombinationsWithFixedFirst(input).ToArray();
            for (int i = 1; i < inputs.Length; i++)
            {
                inputs[i] = combinations[i - 1];
            }
            return inputs;
        }

        public List<double[]> GenerateCombinationsWithFixedFirst(double[] input)
        {
            if (input == null || input.Length < 2)
            {
                // With fewer than two values, a single copy is returned (or a null entry for null
                // input).
                return new List<double[]> { input?.ToArray() }; // 无法组合
            }

            List<double[]> combinations = new List<double[]>();

            // Row i is all zeros except position i, which keeps the original value.
            for (int i = 0; i < input.Length; i++)
            {
                double[] temp = new double[input.Length];
                temp[i] = input[i];
                combinations.Add(temp);
            }

            return combinations;
        }

        public DenseTensor<float> InitInputTensor(double[][] _inputs)
        {
            int featureDim = GetFeatureDim();
            if (featureDim == 0)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Warning, $"FeatureDim error.");
                return null;
            }
            // One tensor sample per row, so Run gets one output value per row of GetAllInputs.
            int batch_size = _inputs.Length;
            // Rows shorter than featureDim leave the remaining slots at 0; longer rows throw an
            // index error.
            DenseTensor<float> inputTensor = new DenseTensor<float>(new[] { batch_size, 1, 1, featureDim });
            Logging.Logger.Log(Logging.Logger.LogSeverity.Debug, $"{nameof(InitInputTensor)} bactch_size:{batch_size},featureDim:{featureDim} ");
            for (int sampleIndex = 0; sampleIndex < batch_size; sampleIndex++)
            {
                var inputRow = _inputs[sampleIndex];
                for (int featureIndex = 0; featureIndex < inputRow.Length; featureIndex++)
                {
                    // Values are narrowed from double to float, the element type the tensor is
                    // declared with.
                    inputTensor[sampleIndex, 0, 0, featureIndex] = (float)inputRow[featureIndex];
                }
            }
            return inputTensor;
        }

        /// <summary>
        /// Runs an all-zero input, so the output is the model's value with no features active.
        /// </summary>
        public float GetBias()
        {
            // Stays 0 on any failure, which the caller cannot tell apart from a real zero output.
            float rs = 0;
            try
            {
                int featureDim = GetFeatureDim();
                DenseTensor<float> inputTensor = new DenseTensor<float>(new[] { 1, 1, 1, featureDim });
                for (int featureIndex = 0; featureIndex < featureDim; featureIndex++)
                {
                    inputTensor[0, 0, 0, featureIndex] = 0;
                }
                // The name "input" must match the model's input name; a mismatch throws inside
                // Run, is caught, and the result stays 0.
                List<NamedOnnxValue> inputData = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor("input", inputTensor)
                };

                using var results = inferenceSession.Run(inputData);
                // Only the first element of the first output is used.
                List<float> resultArr = results.First().AsEnumerable<float>().ToList();

                if (resultArr.Count > 0)
                {
                    rs = resultArr[0];
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, $"GetBias has an exception :{ex.Message}");
            }
            return rs;
        }

        /// <summary>
        /// Output for a one-hot input at index; GetBias must be subtracted from it to get the
        /// weight alone.
        /// </summary>
        public float GetWeight(int index = 0)
        {
            float rs = 0;
            try
            {
                int featureDim = GetFeatureDim();
                DenseTensor<float> inputTensor = new DenseTensor<float>(new[] { 1, 1, 1, featureDim });
                for (int featureIndex = 0; featureIndex < featureDim; featureIndex++)
                {
                    // An index outside 0..featureDim-1 never matches, so the row stays all zero
                    // and the result equals GetBias; e.g. GetWeight(featureDim) returns the bias.
                    if (featureIndex != index)
                    {
                        inputTensor[0, 0, 0, featureIndex] = 0;
                    }
                    else
                    {
                        inputTensor[0, 0, 0, featureIndex] = 1;
                    }
                }
                List<NamedOnnxValue> inputData = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor("input", inputTensor)
                };

                using var results = inferenceSession.Run(inputData);
                List<float> resultArr = results.First().AsEnumerable<float>().ToList();

                if (resultArr.Count > 0)
                {
                    rs = resultArr[0];
                }
            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, $"GetBias has an exception :{ex.Message}");
            }
            return rs;
        }

        /// <summary>
        /// Same as GetWeight but without a catch, so an out-of-range index throws to the caller.
        /// </summary>
        public float GetPowerWithoutAppByIndex(int index)
        {
            float rs = 0;
            int featureDim = GetFeatureDim();
            DenseTensor<float> inputTensor = new DenseTensor<float>(new[] { 1, 1, 1, featureDim });
            for (int featureIndex = 0; featureIndex < featureDim; featureIndex++)
            {
                inputTensor[0, 0, 0, featureIndex] = 0;
            }
            // Set after the zero loop, so exactly one position is 1 for an in-range index.
            inputTensor[0, 0, 0, index] = 1;
            List<NamedOnnxValue> inputData = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor("input", inputTensor)
            };

            using var results = inferenceSession.Run(inputData);
            List<float> resultArr = results.First().AsEnumerable<float>().ToList();

            if (resultArr.Count > 0)
            {
                rs = resultArr[0];
            }

            return rs;
        }

        /// <summary>
        /// Settable, so the shared model can be replaced as a whole rather than reloaded in place.
        /// </summary>
        public static OnnxModel Instance { get; set; } = new OnnxModel();

        public List<float> Run(double[] input)
        {
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"{nameof(Run)} begin.");
            List<float> outputData = new List<float>();

            try
            {
                // An input of length 3 becomes 4 rows, so a model producing one value per sample
                // returns 4 floats.
                double[][] inputs = GetAllInputs(input);

                DenseTensor<float> inputTensor = InitInputTensor(inputs);
                // Null only when GetFeatureDim gave 0, i.e. no session or an unexpected input
                // shape.
                if (inputTensor == null)
                {
                    Logging.Logger.Log(Logging.Logger.LogSeverity.Warning, $"InputTensor init fail.");
                    return outputData;
                }
                List<NamedOnnxValue> inputData = new()
                {
                    NamedOnnxValue.CreateFromTensor("input", inputTensor)
                };


                // Returns one value per row from GetAllInputs; the list is empty if any step
                // fails.
                using var results = inferenceSession.Run(inputData);
                // The first output is flattened; its order follows the batch order built by
                // GetAllInputs.
                outputData = results.First().AsEnumerable<float>().ToList();

            }
            catch (Exception ex)
            {
                Logging.Logger.Log(Logging.Logger.LogSeverity.Error, $"{nameof(Run)} has an exception :{ex.Message}");
            }
            Logging.Logger.Log(Logging.Logger.LogSeverity.Info, $"{nameof(Run)} end.");
            return outputData;
        }

        public void Dispose()
        {
            try
            {
                // Exceptions from disposal are swallowed, and the field is cleared either way only
                // if Dispose itself returns.
                inferenceSession?.Dispose();
                inferenceSession = null;
            }
            catch (Exception)
            {

            }
        }
    }
}
