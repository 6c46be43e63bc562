using System;

namespace Common.SimpleImageProcessing
{
	/// <summary>
	/// Фильтры
	/// </summary>
	public static partial class ImgFilter
	{
		/// <summary>
		/// Усиление контраста+яркость
		/// </summary>
		/// <param name="img">Изображение</param>
		/// <param name="ex">ex% среднего значения суммы со смещением станет целевым значением</param>
		/// <param name="sx">sx% максимального значения суммы это СКО</param>
		/// <returns>Обработанное изображение</returns>
		public static Img NormalizeContrastAndBrightness(this Img img, float ex = 50.0f, float sx = 16.6f)
		{
			float standardDeviation = (float)Math.Sqrt(ImgStatistics.VarianceMean(img, out float ez)); //Вычисляем СКО и среднее значение
			if (standardDeviation == 0) standardDeviation = 1; // однородное изображение: все пиксели станут целевой яркостью
			float b = (float)(ex * ImgStatistics.CalculateIntegerMaxColor(img) / 100.0); //Переводим в яркость
			float d = (float)(sx * ImgStatistics.CalculateIntegerMaxColor(img) / 100.0); //Переводим в яркость
			// Maps p to (p − mean)·d/σ + b, giving mean b and deviation d before clamping to [0,
			// max]. With max 255 and the defaults, b = 127.5 and d ≈ 42.3.
			ImgMath.ClampValues(ImgMath.ScaleAndAddValue(img, d / standardDeviation, -ez * d / standardDeviation + b), 0, ImgStatistics.CalculateIntegerMaxColor(img));
			return img;
		}
	}
}
