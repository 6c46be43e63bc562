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
			var imgSrc = img;
			float standardDeviation = (float)Math.Sqrt(ImgStatistics.VarianceMean(imgSrc, out float ez)); //Вычисляем СКО и среднее значение
			if (standardDeviation == 0) standardDeviation = 1; // однородное изображение: все пиксели станут целевой яркостью
			float b = (float)(ex * ImgStatistics.CalculateIntegerMaxColor(imgSrc) / 100.0); //Переводим в яркость
			float d = (float)(sx * ImgStatistics.CalculateIntegerMaxColor(imgSrc) / 100.0); //Переводим в яркость
			var imgRes = ImgMath.ClampValues(ImgMath.ScaleAndAddValue(imgSrc, d / standardDeviation, -ez * d / standardDeviation + b), 0, ImgStatistics.CalculateIntegerMaxColor(imgSrc));
			return img;
		}
	}
}
