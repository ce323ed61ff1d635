/*
 * Holds one learning state: per-header weight maps, scores such as R2, Q, V and MSE, cycle and
 * learning counts, and a list of TempInfo entries. Copy and Clone both build new weight
 * dictionaries, so changing copied weights leaves the source unchanged. Both hand the copy the
 * same tempInfos list as the source, so entries added through either object show up in both.
 */
using System;
using System.Collections.Generic;

namespace PowerPredictLib.Train
{
	public class TempInfo
	{
		public TempInfo()
		{
		}

		public int index;
		public double curr_Q, pre_V, curr_V;
	}

	public class LearningInformation
		: ICloneable
	{
		public List<Dictionary<string, double>> HeaderWeights { get; set; } = new List<Dictionary<string, double>>();
		public string Hash { get; set; }
		public double R2 { get; set; }
		public double ExpectQ { get; set; }
		public double Q { get; set; }
		public double V { get; set; }
		public double MSE { get; set; }
		public int Cycle { get; set; }
		public int TotalLearning { get; set; }
		public bool Past;
		public DateTime CreateTime;

		public LearningInformation()
		{
			this.Hash = null;
			this.R2 = 0;
			this.Q = 0;
			this.V = 0;
		}

		/// <summary>
		/// Unlike Clone, marks the result as not Past and stamps CreateTime with the current local
		/// time.
		/// </summary>
		public LearningInformation Copy()
		{
			List<Dictionary<string, double>> weights = new List<Dictionary<string, double>>();
			foreach (var w in this.HeaderWeights)
			{
				weights.Add(new Dictionary<string, double>(w));
			}
			LearningInformation info = new LearningInformation
			{
				Hash = this.Hash,
				R2 = this.R2,
				ExpectQ = this.ExpectQ,
				Q = this.Q,
				V = this.V,
				MSE = this.MSE,
				Cycle = this.Cycle,
				TotalLearning = this.TotalLearning,
				HeaderWeights = weights,
				tempInfos = this.tempInfos,
				Past = false,
				CreateTime = DateTime.Now,
			};
			return info;
		}

		/// <summary>
		/// Returns true until TotalLearning is set; a new instance returns true because the
		/// property defaults to 0.
		/// </summary>
		public bool isInitial()
		{
			return (TotalLearning == 0);
		}

		public System.Collections.Generic.List<TempInfo> tempInfos = new List<TempInfo>();

		/// <summary>
		/// Keeps the source's Past and CreateTime values, unlike Copy.
		/// </summary>
		public object Clone()
		{
			List<Dictionary<string, double>> weights = new List<Dictionary<string, double>>();
			foreach (var w in this.HeaderWeights)
			{
				weights.Add(new Dictionary<string, double>(w));
			}
			LearningInformation info = new LearningInformation
			{
				Hash = this.Hash,
				R2 = this.R2,
				ExpectQ = this.ExpectQ,
				Q = this.Q,
				V = this.V,
				MSE = this.MSE,
				Cycle = this.Cycle,
				TotalLearning = this.TotalLearning,
				HeaderWeights = weights,
				tempInfos = this.tempInfos,
				Past = this.Past,
				CreateTime = this.CreateTime,
			};
			return info;
		}
	}
}
