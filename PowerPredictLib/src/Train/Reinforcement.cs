/*
 * Scores sets of input headers for predicting the energy consumption rate with linear regression,
 * and keeps a reinforcement-style value for each set. Each set is identified by a hash key. Its
 * LearningInformation entry in the caller's list holds R2, MSE, weights, Q and V; the entry is
 * found by the last match on Hash and appended when new. DecrIncParameters scores each set's
 * neighbours, made by dropping one header (GetCombinations2) or adding one (GetAddCombinations),
 * and folds their average R2 into Q. The two UpdateCurrentNode methods rescore only the current
 * set. Every update ends in VoteCandidatedKey, which ranks keys on the shared
 * NextActionInformation, so the outcome depends on the order of calls.
 */
using Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerPredictLib.Helper;
using PowerPredictLib.TrainDebugger;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;


namespace PowerPredictLib.Train
{
	/// <summary>
	/// All members are static, so state lives only in the lists and NextActionInformation passed
	/// in, plus the shared stopwatch.
	/// </summary>
	public class Reinforcement
	{
    /// <summary>
    /// Shared by every call and restarted for each action in DecrIncParameters, so its elapsed time
    /// covers only the most recent action, or the part of it reached before an exception.
    /// </summary>
    public static Stopwatch stopwatch = new Stopwatch();
    //今回はlinearRegで実装
    public static void DecrIncParameters(List<Dictionary<string, double>> filteredList,
			List<Dictionary<string, double>> validationList, int incOrDec,
			Dictionary<string, List<string>> actionHeadersList2,
			Dictionary<string, List<string>> allHeaders,
			List<LearningInformation> learningInformation,
			NextActionInformation nextActionInformation,
			int totalLLearning)
		{
				// incOrDec chooses the neighbours. -1 drops one header, 1 adds one, and any other
				// value scores none, which leaves the expected term at 0. An exception ends the
				// whole loop, so later actions keep their old entries. It is logged and not
				// rethrown.
				try {
					//action回数ループ
					foreach (var actionHeaders in actionHeadersList2) {

						stopwatch.Restart();

						// The combination helpers look headers up by key, so the single action is
						// wrapped in a one-entry dictionary.
						var actionHeadersDictList = new Dictionary<string, List<string>>();
						var localCOmbinations = new Dictionary<string, List<string>>();
						// For -1, an empty header list gives a subset size of -1, and
						// Enumerable.Range then throws inside GetCombinations2, which lands in the
						// catch.
						int actionCounter = actionHeaders.Value.Count();
						actionHeadersDictList[actionHeaders.Key] = actionHeaders.Value.ToList();

						int seccessCountAmongMultithreadProcess = 0;

						double R2SumAmongMultithreadProcess = 0;

					double R2ExpectValueSumAmongMultithreadProcess = 0;

					var tasks = new List<Task>();
						var lockObj = new object(); // 共有リソースを保護するためのロックオブジェクト

						if (incOrDec == -1) {
										
							localCOmbinations = GetCombinations2(actionHeadersDictList, actionHeaders.Key, actionCounter - 1);

						} else if (incOrDec == 1) {

							localCOmbinations = GetAddCombinations(actionHeadersDictList, actionHeaders.Key, allHeaders);

						}
			
						if (incOrDec != 0) {
						// The loop runs sequentially, so the lock only serialises these few
						// updates.
						foreach (var keyValuePair in localCOmbinations) {

							var subKey = keyValuePair.Key;
							var subHeaderList = keyValuePair.Value.ToList();
							// The target column is appended after the candidate features in both
							// matrices. ToList copies the list, so the dictionary returned by the
							// helper is not modified.
							subHeaderList.Add(Constant.energy_consumption_rate_key);

							var subLocalDataMatrix = new double[filteredList.Count][];
							var localValidationMatrix = new double[validationList.Count][];

							subLocalDataMatrix = LearnigProcess.MakeDataForMatrix(subHeaderList, filteredList);
							localValidationMatrix = LearnigProcess.MakeDataForMatrix(subHeaderList, validationList);

							// Item1 is the validation R2. A value of -1 is treated as a failed fit
							// and excluded from both the sum and the count.
							var result = LearnigProcess.ExaminLinearRegressionL24(subLocalDataMatrix, localValidationMatrix, subHeaderList, nextActionInformation.Lambda);
							var subRsquared = result.Item1;

							if (subRsquared != -1)
							{
								lock (lockObj)
								{
									R2SumAmongMultithreadProcess += subRsquared;
									seccessCountAmongMultithreadProcess++;
									// A running mean recomputed after each success. For example,
									// neighbour R2 values 0.6 and 0.8 give 0.7. If no neighbour
									// succeeds it stays 0.
									R2ExpectValueSumAmongMultithreadProcess = R2SumAmongMultithreadProcess / seccessCountAmongMultithreadProcess;
								}
							}
						}
					}


						var keyRoot = actionHeaders.Key;

						// Copied before the target key is added, so the caller's header list for
						// this action is left untouched.
						var currentHeaders1 = actionHeaders.Value.ToList();
						currentHeaders1.Add(Constant.energy_consumption_rate_key);
						var localDataMatrix2 = LearnigProcess.MakeDataForMatrix(currentHeaders1, filteredList);
						var validationMatrix2 = new double[validationList.Count][];
						validationMatrix2 = LearnigProcess.MakeDataForMatrix(currentHeaders1, validationList);

						var Rsquared = 0.0;
					var MSE = 0.0;
					List<Dictionary<string, double>> ls_headerWeights;
					var resul2 = LearnigProcess.ExaminLinearRegressionL24(localDataMatrix2, validationMatrix2, currentHeaders1, nextActionInformation.Lambda);
						Rsquared = resul2.Item1;
						MSE = resul2.Item2;
						ls_headerWeights = resul2.Item3;

						// The newest entry with this hash is updated in place. A set seen for the
						// first time starts with V = 0.
						var lastOrDefault = learningInformation.LastOrDefault(x => x.Hash == keyRoot);
						if (lastOrDefault is null) {
							lastOrDefault = new LearningInformation() { Hash = keyRoot, V = 0 };

						}


						// R2 is rounded to the configured digits for storage, but Q below is
						// computed from the unrounded value.
						lastOrDefault.R2 = Math.Round(Rsquared, PowerPredictConfig.Instance.digits);

						lastOrDefault.HeaderWeights = ls_headerWeights;
						lastOrDefault.MSE = MSE;
						lastOrDefault.TotalLearning = totalLLearning;
					lastOrDefault.Cycle = PowerPredictConfig.Instance.cycle;

					lastOrDefault.ExpectQ = Math.Round(R2ExpectValueSumAmongMultithreadProcess, PowerPredictConfig.Instance.digits);
						// Q adds the discounted average neighbour R2 to this set's own R2. For
						// example, R2 0.8, average 0.6 and Gamma1 0.5 give Q = 1.1.
						lastOrDefault.Q = Math.Round(Rsquared + nextActionInformation.Gamma1 * R2ExpectValueSumAmongMultithreadProcess, PowerPredictConfig.Instance.digits);

						lastOrDefault.CreateTime = DateTime.Now;



						var preV = lastOrDefault.V;

						// V is an exponential moving average weighted by Gamma2. Continuing the
						// example with Gamma2 0.9 and previous V 0.2: 0.1 × 1.1 + 0.9 × 0.2 =
						// 0.29.
						var updatedV = (1.0 - nextActionInformation.Gamma2) * lastOrDefault.Q + nextActionInformation.Gamma2 * preV;
						lastOrDefault.V = Math.Round(updatedV, PowerPredictConfig.Instance.digits);

					// index is the count before the append, so the history entries are numbered 0,
					// 1, 2 and so on.
					lastOrDefault.tempInfos.Add(new TempInfo { index = lastOrDefault.tempInfos.Count, curr_Q = lastOrDefault.Q, pre_V = preV, curr_V = lastOrDefault.V });



						// An entry found by LastOrDefault is already in the list, so only a newly
						// created one is appended.
						if (!learningInformation.Contains(lastOrDefault)) {
								learningInformation.Add(lastOrDefault);
							}


          TrainDebugInfo.add_learn(lastOrDefault);
						// The vote runs after the entry is stored, so the ranking sees the freshly
						// updated Q and V.
						VoteCandidatedKey(lastOrDefault, nextActionInformation);

						stopwatch.Stop();

					}

				} catch (Exception ex) {
					Logger.Log(Logger.LogSeverity.Error, "DecrIncParameters Has An Exception:" + ex.Message);
				}
			finally {
        // Stops the timer even when the loop ended through the catch.
        stopwatch?.Stop();
      }
			
		}

		/// <summary>
		/// Rescores only the first entry of currentHeaders, with no neighbour term. If
		/// currentHeaders is empty, only the start and end markers are logged. Exceptions are
		/// logged and not rethrown.
		/// </summary>
		public static void UpdateCurrentNodeBeforeSelect(List<Dictionary<string, double>> filteredList,
		List<Dictionary<string, double>> validationList, List<LearningInformation> learningInformation,
		   NextActionInformation nextActionInformation, Dictionary<string, List<string>> currentHeaders,
		   int totalLLearning)
		{
      BatteyAIToolHelper.Instance.AddItem("UpdateCurrentNodeBeforeSelect Start.");

      try
      {

        if (currentHeaders.Count > 0)
        {
          var keyCurr = currentHeaders.FirstOrDefault().Key;
          var lastOrDefault = learningInformation.LastOrDefault(x => x.Hash == keyCurr);
          if (lastOrDefault is null)
          {
            lastOrDefault = new LearningInformation() { Hash = keyCurr, V = 0 };
          }

          var currentHeaders2 = currentHeaders.FirstOrDefault().Value;


          // The copy keeps the caller's list from gaining the target key.
          currentHeaders2 = new List<string>(currentHeaders2);

          currentHeaders2.Add(Constant.energy_consumption_rate_key);

          var localDataMatrix1 = new double[filteredList.Count][];

          localDataMatrix1 = LearnigProcess.MakeDataForMatrix(currentHeaders2, filteredList);



          var localValidationMatrix = new double[validationList.Count][];
          localValidationMatrix = LearnigProcess.MakeDataForMatrix(currentHeaders2, validationList);
          var (rSquared, MSE,  ls_headerWeights) = LearnigProcess.ExaminLinearRegressionL24(localDataMatrix1, localValidationMatrix, currentHeaders2, nextActionInformation.Lambda);

          lastOrDefault.R2 = Math.Round(rSquared, PowerPredictConfig.Instance.digits);
          lastOrDefault.HeaderWeights = ls_headerWeights;

          lastOrDefault.MSE = MSE;
          lastOrDefault.TotalLearning = totalLLearning;
          lastOrDefault.Cycle = PowerPredictConfig.Instance.cycle;
          // Q is just the rounded R2. For example, R2 0.75, Gamma2 0.8 and previous V 0.5 give V =
          // 0.2 × 0.75 + 0.8 × 0.5 = 0.55.
          lastOrDefault.Q = Math.Round(rSquared, PowerPredictConfig.Instance.digits);
          var preV = lastOrDefault.V;
          var updatedV = (1.0 - nextActionInformation.Gamma2) * lastOrDefault.Q + nextActionInformation.Gamma2 * preV;
          lastOrDefault.V = Math.Round(updatedV, PowerPredictConfig.Instance.digits);

          if (!learningInformation.Contains(lastOrDefault))
          {
            learningInformation.Add(lastOrDefault);
          }

          // The history is appended after the list insert here, but in the same form as in
          // DecrIncParameters.
          lastOrDefault.tempInfos.Add(new TempInfo { index = lastOrDefault.tempInfos.Count, curr_Q = lastOrDefault.Q, pre_V = preV, curr_V = lastOrDefault.V });

          TrainDebugInfo.add_learn(lastOrDefault);
          VoteCandidatedKey(lastOrDefault, nextActionInformation);
        }
      }
      catch (Exception ex)
      {
        Logger.Log(Logger.LogSeverity.Error, "UpdateCurrentNode Has An Exception:" + ex.Message);
      }

      BatteyAIToolHelper.Instance.AddItem("UpdateCurrentNodeBeforeSelect End.");
    }


    /// <summary>
    /// Same rescoring as UpdateCurrentNodeBeforeSelect, but Q and V also take in this set's stored
    /// V and the Q of the node chosen by the caller.
    /// </summary>
    public static void UpdateCurrentNodeAfterSelect(List<Dictionary<string, double>> filteredList,
    List<Dictionary<string, double>> validationList, List<LearningInformation> learningInformation,
      NextActionInformation nextActionInformation, Dictionary<string, List<string>> currentHeaders,LearningInformation selectedLearningInformations,
      int totalLLearning)
    {
      BatteyAIToolHelper.Instance.AddItem("UpdateCurrentNodeAfterSelect Start.");

      try
      {

        if (currentHeaders.Count > 0)
        {
          var keyCurr = currentHeaders.FirstOrDefault().Key;
          var lastOrDefault = learningInformation.LastOrDefault(x => x.Hash == keyCurr);
          if (lastOrDefault is null)
          {
            lastOrDefault = new LearningInformation() { Hash = keyCurr, V = 0 };
          }

          var currentHeaders2 = currentHeaders.FirstOrDefault().Value;


          currentHeaders2 = new List<string>(currentHeaders2);

          currentHeaders2.Add(Constant.energy_consumption_rate_key);

          var localDataMatrix1 = new double[filteredList.Count][];

          localDataMatrix1 = LearnigProcess.MakeDataForMatrix(currentHeaders2, filteredList);



          var localValidationMatrix = new double[validationList.Count][];
          localValidationMatrix = LearnigProcess.MakeDataForMatrix(currentHeaders2, validationList);
          var (rSquared, MSE, ls_headerWeights) = LearnigProcess.ExaminLinearRegressionL24(localDataMatrix1, localValidationMatrix, currentHeaders2, nextActionInformation.Lambda);

          lastOrDefault.R2 = Math.Round(rSquared, PowerPredictConfig.Instance.digits);
          lastOrDefault.HeaderWeights = ls_headerWeights;

          lastOrDefault.MSE = MSE;
          lastOrDefault.TotalLearning = totalLLearning;
          lastOrDefault.Cycle = PowerPredictConfig.Instance.cycle;
          // Q uses V before this call changes it. For example, R2 0.7, Gamma1 0.5, Gamma2 0.9 and
          // V 0.4 give Q = 0.7 + 0.18 = 0.88.
          lastOrDefault.Q = Math.Round(rSquared+ nextActionInformation.Gamma1*nextActionInformation.Gamma2* lastOrDefault.V, PowerPredictConfig.Instance.digits);
          var preV = lastOrDefault.V;
          // V moves toward the selected node's Q, not this node's own Q. With selected Q 1.0 and
          // the numbers above: 0.1 × 1.0 + 0.9 × 0.4 = 0.46. A null selectedLearningInformations
          // throws here, after the fields above have already been written.
          var updatedV = (1.0 - nextActionInformation.Gamma2) * selectedLearningInformations.Q + nextActionInformation.Gamma2 * preV;
          lastOrDefault.V = Math.Round(updatedV, PowerPredictConfig.Instance.digits);

          if (!learningInformation.Contains(lastOrDefault))
          {
            learningInformation.Add(lastOrDefault);
          }

          lastOrDefault.tempInfos.Add(new TempInfo { index = lastOrDefault.tempInfos.Count, curr_Q = lastOrDefault.Q, pre_V = preV, curr_V = lastOrDefault.V });


          TrainDebugInfo.add_learn(lastOrDefault);
          VoteCandidatedKey(lastOrDefault, nextActionInformation);
        }
      }
      catch (Exception ex)
      {
        Logger.Log(Logger.LogSeverity.Error, "UpdateCurrentNode Has An Exception:" + ex.Message);
      }

      BatteyAIToolHelper.Instance.AddItem("UpdateCurrentNodeAfterSelect End.");
    }

    /// <summary>
    /// Option 1 ranks nodes by V; any other option ranks by Q, and the other value is carried
    /// along. All comparisons are strict, so a tie leaves the earlier holder in place. The
    /// thresholds are never reset here, so they build up across calls.
    /// </summary>
    public static void VoteCandidatedKey(LearningInformation currentNode, NextActionInformation nextActionInformation) {

			if (PowerPredictConfig.Instance.option == 1) {

				// The candidated slot simply keeps the highest value seen so far.
				if (currentNode.V > nextActionInformation.candidatedV) {
					nextActionInformation.candidatedV = currentNode.V;
					nextActionInformation.candidatedQ = currentNode.Q;

					nextActionInformation.candidatedKey = currentNode.Hash;

				}




				// If the same key already holds first place, it only raises its own value and the
				// second slot is left as it was.
				if (currentNode.V > nextActionInformation.firstProceededV) {
					// The node it beats moves down to the second slot.
					if (nextActionInformation.firstProceededKey != currentNode.Hash) {
						nextActionInformation.secondProceededV = nextActionInformation.firstProceededV;
						nextActionInformation.secondProceededQ = nextActionInformation.firstProceededQ;
						nextActionInformation.secondProceededKey = nextActionInformation.firstProceededKey;
					}
					nextActionInformation.firstProceededV = currentNode.V;
					nextActionInformation.firstProceededQ = currentNode.Q;

					nextActionInformation.firstProceededKey = currentNode.Hash;


				}

				// When a node has just taken first place it equals first, so the strict less-than
				// fails and it is not copied into second as well. A value equal to first never
				// enters second.
				if (currentNode.V > nextActionInformation.secondProceededV &&
				currentNode.V < nextActionInformation.firstProceededV) {//secondProceededValueし　が一番より(limit)より小さい
																	//二番目によい値(最適の可能性がある値)

					nextActionInformation.secondProceededV = currentNode.V;
					nextActionInformation.secondProceededQ = currentNode.Q;


					nextActionInformation.secondProceededKey = currentNode.Hash;


				}
			}else {
				// The same logic as the V branch, ordered by Q.
				if (currentNode.Q > nextActionInformation.candidatedQ) {
					nextActionInformation.candidatedQ = currentNode.Q;
					nextActionInformation.candidatedV = currentNode.V;

					nextActionInformation.candidatedKey = currentNode.Hash;

				}

 


				if (currentNode.Q > nextActionInformation.firstProceededQ) {
					// The node it beats moves down to the second slot.
					if (nextActionInformation.firstProceededKey != currentNode.Hash) {
						nextActionInformation.secondProceededQ = nextActionInformation.firstProceededQ;
						nextActionInformation.secondProceededV = nextActionInformation.firstProceededV;
						nextActionInformation.secondProceededKey = nextActionInformation.firstProceededKey;
					}
					nextActionInformation.firstProceededQ = currentNode.Q;
					nextActionInformation.firstProceededV = currentNode.V;

					nextActionInformation.firstProceededKey = currentNode.Hash;


				}

				// Mirrors the V branch: a value strictly between the second and first Q takes
				// second place.
				if (currentNode.Q > nextActionInformation.secondProceededQ &&
				currentNode.Q < nextActionInformation.firstProceededQ) {//secondProceededValueし　が一番より(limit)より小さい
																		//二番目によい値(最適の可能性がある値)

					nextActionInformation.secondProceededQ = currentNode.Q;
					nextActionInformation.secondProceededV = currentNode.V;


					nextActionInformation.secondProceededKey = currentNode.Hash;


				}
			}

		}


		//ハッシュでなくkeyのリストを返す
		public static Dictionary<string, List<string>> GetCombinations2(Dictionary<string, List<string>> headersIncluding, string currentkey, int i) {
			// Returns every subset of size i of the key's headers that contains all the special
			// params, keyed by a hash of the sorted names. An unknown currentkey throws
			// KeyNotFoundException. If i is 0 or larger than the list, the result is empty.
			var defaultSpecialItems = InitialParamHelper.Instance.GetSpecialParams();
			var arrays = new List<List<string>>();
			var currentHeaders = headersIncluding[currentkey];
			int k = currentHeaders.Count;

			// Holds the positions of the current combination, starting with the first i positions.
			var indexArray = Enumerable.Range(0, i).ToArray();

			// Subsets are produced in lexicographic order of positions. For example, k = 3 and i =
			// 2 give [0,1], [0,2], [1,2].
			while (i > 0 && indexArray[0] <= k - i) {
				arrays.Add(indexArray.Select(index => currentHeaders[index]).ToList());

				int j;
				// Finds the rightmost position that can still advance. Position j can go no higher
				// than k - i + j.
				for (j = i - 1; j >= 0 && indexArray[j] == k - i + j; j--) ;

				if (j < 0)
					break;

				indexArray[j]++;

				// Positions after j restart just above it, so the indexes stay strictly
				// increasing.
				for (int l = j + 1; l < i; l++)
					indexArray[l] = indexArray[l - 1] + 1;
			}

			var generatedHeaderListHash = new Dictionary<string, List<string>>();
			//L1階層の組み合わせリストから、L2階層の組み合わせリストを生成
			foreach (var combination in arrays) {
				// A subset that lacks any special param is dropped.
				if (defaultSpecialItems.All(item => combination.Contains(item))) {

					// Sorting makes the same set yield the same key whatever the original header
					// order.
					var itemList = combination.OrderBy(item => item).ToList();
					var joinedItems = "";
					var resultList = new List<string>();

					foreach (var item in itemList) {
						resultList.Add(item);
						joinedItems += item;

					}
					// A repeated hash overwrites the earlier entry, so each key appears once.
					var hash = BasicProcess.MakeHash(joinedItems);
					generatedHeaderListHash[hash] = resultList;

				}
			}

			return generatedHeaderListHash;
		}



		/// <summary>
		/// Builds one candidate for each header in allHeaders that is not already in the current
		/// set, made of the current headers plus that one. Failures are rethrown as a new Exception
		/// that carries only the original message.
		/// </summary>
		public static Dictionary<string, List<string>> GetAddCombinations(Dictionary<string, List<string>> headersIncluding, string currentkey, Dictionary<string, List<string>> allHeaders) {
			var addedHeadersAllLearning = new Dictionary<string, List<string>>();
			try {
				var arrays = new List<List<string>>();
				var currentHeaders = headersIncluding[currentkey];


				var remaindedHeader = new List<string>();

				//head内に存在しないheaderを抽出する
				foreach (var header in allHeaders) {
					foreach (var item in header.Value) {
						// A header that appears in several groups is collected more than once, but
						// its candidates hash to the same key and overwrite each other.
						if (!currentHeaders.Contains(item)) {
							remaindedHeader.Add(item);
						}
					}
				}

				foreach (var item in remaindedHeader) {
					var list = new List<string>(currentHeaders);
					list.Add(item);
					arrays.Add(list);
				}


				//L1階層の組み合わせリストから、L2階層の組み合わせリストを生成
				foreach (var combination in arrays) {
					// Uses the same sort, join and hash scheme as GetCombinations2, so both
					// helpers give the same key for the same set.
					var itemList = combination.OrderBy(item => item).ToList();
					var joinedItems = "";
					var resultList = new List<string>();

					foreach (var item in itemList) {
						resultList.Add(item);
						joinedItems += item;

					}
					var hash = BasicProcess.MakeHash(joinedItems);
					addedHeadersAllLearning[hash] = resultList;

				}
			} catch (Exception ex) {
				// The caller, DecrIncParameters, catches this and logs it.
				throw new Exception("GetAddCombinations Has An Exception:" + ex.Message);
			}


			//提案アクションの生成
			return addedHeadersAllLearning;
		}

	}
}
