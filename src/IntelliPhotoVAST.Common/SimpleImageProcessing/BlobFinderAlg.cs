using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ThermoScientific.Ppk.Imaging.Art;


namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// Point in the image.
    /// </summary>
    public class Pt
    {
        /// <summary>
        /// X-coordinate.
        /// </summary>
        public int X;

        /// <summary>
        /// Y-coordinate.
        /// </summary>
        public int Y;



        /// <summary>
        /// Initialize point.
        /// </summary>
        /// <param name="x">X coordinate</param>
        /// <param name="y">Y coordinate</param>
        public Pt(int x, int y)
        {
            X = x;
            Y = y;
        }


        /// <summary>
        /// Adds Two points.
        /// </summary>
        public static Pt operator +(Pt p1, Pt p2)
        {
            return new Pt(p1.X + p2.X, p1.Y + p2.Y);
        }



        /// <summary>
        /// Multiply Point by scalar.
        /// </summary>
        public static Pt operator *(float alpha, Pt p)
        {   // note: calculation is all done in floating point and is then rounded to int
            // Rounds half up for non-negative results, e.g. 0.5 * (3,5) gives (2,3). For negative
            // results the cast truncates toward zero after the 0.5 shift.
            return new Pt((int)(alpha * p.X + 0.5), (int)(alpha * p.Y + 0.5));
        }
        
    }








    public class Blob
    {
        List<Pt> points;

        public Blob()
        {
            points = new List<Pt>();
        }

        public List<Pt> Points => points;

        public int BlobID { get; set; }

        public void Add(Pt point)
        {
            points.Add(point);

        }


        /// <summary>
        /// Points must not be empty, since the count is the divisor. Example: (0,0), (1,0), (2,1)
        /// average to (1, 0.33), which rounds to (1,0).
        /// </summary>
        public Pt CalculateCenter()
        {
            float x = 0;
            float y = 0;

            foreach (Pt pt in Points)
            {
                x += pt.X;
                y += pt.Y;
            }

            x = x / points.Count;
            y = y / points.Count;

            return new Pt((int)(x + 0.5), (int)(y + 0.5));

        }
    }





    public class BlobFinderAlg
    {
        private Img image;   // image to search the blobs in
        private Img imVisited;   // to store in which blob pixel belongs... set to -1 for unvisited.
        private Blob currentBlob;
                
        private float borderThresh;         // threshold to confine the blob search area. (black border of the blob)
        private float blobStartingThresh;   // seed for the blob search (many blobs)
        private int   currentBlobID;         // IDs of blobs. should be unique for each blob to find.
        List<Pt> PointsStack;               // to do list points...
        Dictionary<int, Blob> allBlobs;


        /// <summary>
        /// Finds all blobs in the image.
        /// </summary>
        /// <param name="srcImage">Image to find blobs in.</param>
        /// <param name="imageVisits">Image holding the ID of the blob each pixel belongs to, -1 for none.</param>
        /// <param name="blobStartingIntensity">Intensity above which a pixel starts a new blob.</param>
        /// <param name="blobThresholdIntensity">Intensity below which a pixel is a blob border.</param>
        /// <returns>Found blobs by their IDs.</returns>
        public Dictionary<int, Blob> FindAllBlobs(Img srcImage, out Img imageVisits, float blobStartingIntensity, float blobThresholdIntensity)
        {

            image = srcImage;
            // Every pixel starts at -1, meaning unvisited. Blob IDs written later are 1 or
            // greater, so they never collide with that marker.
            imVisited = new Img(image.width, image.height, -1, Bitness.Gray8, "", "");
            borderThresh = blobThresholdIntensity;
            blobStartingThresh = blobStartingIntensity;
            allBlobs = new Dictionary<int, Blob>();

            int blobID = 0;
            for (int y = 0; y < srcImage.height; y++)
            {
                for (int x = 0; x < srcImage.width; x++)
                {
                    // The scan is row-major. A bright pixel already labeled by an earlier fill is
                    // skipped, so each blob is reported once, under the ID given at its first
                    // pixel in scan order.
                    if (PointBelongsToSomeBlobAlready(x, y) == false)    // start the search for blob only in the area not already visited!!
                    {
                        // The seed test is strict, so a pixel exactly equal to the starting
                        // intensity does not start a blob.
                        if (IsBlobSeedPoint(x, y, blobStartingThresh))
                        {
                            blobID++;   // start with 1.
                            IdentifyBlob(x, y, blobID);
                            allBlobs.Add(currentBlob.BlobID, currentBlob);

                        }
                    }
                }
            }

            imageVisits = imVisited;

            return allBlobs;

        }


        /// <summary>
        /// Identify one blob. Point (seedx, seedy) should be within a blob. Intensity is above given threshold. 
        /// </summary>
        /// <param name="seedx">X coordinate of the seed point.</param>
        /// <param name="seedy">Y coordinate of the seed point.</param>
        /// <param name="blobID">ID of the blob.</param>
        private void IdentifyBlob(int seedx, int seedy, int blobID)
        {

            currentBlobID = blobID;
            currentBlob = new Blob { BlobID = currentBlobID };

            // Points are taken from the front, so this list works as a first-in-first-out queue.
            PointsStack = new List<Pt>();
            AddPointToStack(new Pt(seedx, seedy));

            int x, y; // for convenience... aliases..

            while (PointsStack.Any())
            {
                Pt seedPoint = PointsStack[0];
                PointsStack.RemoveAt(0);
                y = seedPoint.Y;
                x = seedPoint.X;

                // The same point can be queued more than once. This re-check on removal keeps it
                // from being filled twice.
                if (PointBelongsToSomeBlobAlready(x, y)==false && IsBlobBoundaryPoint(x,y)==false)     // blob is bright. Its boundary is dark, below the border threshold
                {
                    // x1..x2 is the whole run of non-boundary pixels through (x, y) on this row.
                    int x1 = SearchHorizontal(x, y, -1);
                    int x2 = SearchHorizontal(x, y, +1);

                    FillLine(x1, x2, y);
                    // Only the rows directly above and below are searched, so regions touching
                    // only diagonally become separate blobs.
                    if (y > 0) FindBlobContinuationsSegments(x1, x2, y - 1);
                    if (y < image.height - 1) FindBlobContinuationsSegments(x1, x2, y + 1);
                }
            }

        }
           

        /// <summary>
        /// The blob ID is written into imVisited and the point list together. Both must stay in
        /// step, because the scan relies on imVisited and callers rely on Points.
        /// </summary>
        private void FillLine(int x1, int x2, int y)
        {
            for (int k = x1; k <= x2; k++)
            {	
                imVisited.data[y*imVisited.width+k] = currentBlobID;	    // Here we say that okay, this is the blob found...
                currentBlob.Add(new Pt(k, y));
            }
        }


        bool IsBlobSeedPoint(int x, int y, float blobIntensity)
        {
            if (image.data[y*image.width+x] > blobIntensity)  
            {
                return true;
            }
            else
            {
                return false;
            }

        }



        /// <summary>
        /// Blob's border is a thin black (dark) belt around the bright area.
        /// </summary>
        bool IsBlobBoundaryPoint(int x, int y)
        {
            if (image.data[y * image.width + x] < borderThresh)
            {	
                return true;
            }
            else
            {
                return false;
            }

        }


        bool PointBelongsToSomeBlobAlready(int x, int y)
        {
            if(imVisited.data[y* imVisited.width+x] != -1)
            {
                return true;
            }
            else
            {
                return false;
            }
           
        }



        /// <summary>
        /// Search left or right up to the blob boundary.
        /// </summary>
        int SearchHorizontal(int x, int y, int direction)
        {

            // The caller must start on a non-boundary pixel. The walk stops on the first boundary
            // pixel or when x leaves the image.
            while ((x >= 0 && x < image.width) && (IsBlobBoundaryPoint(x, y) == false))
            {
                x += direction;
            }
                       
            // Stepping back makes the result the last non-boundary pixel. Example: with the
            // boundary at x=7, walking right from 3 returns 6. Running off the right edge gives
            // width, which is clamped to width-1 below.
            if (x >= 0 && x < image.width && IsBlobBoundaryPoint(x, y) == true)
            {
                x -= direction;
            }

            if (x < 0)
            {
                x = 0;
            }

            if(x >= image.width)
            {
                x = image.width-1;
            }
            
                        
            return x;
        }


        void AddPointToStack(Pt seed)
        {
            PointsStack.Add(seed);
        }

        



        void FindBlobContinuationsSegments(int x1, int x2, int y)
        {
            // State 0 means outside a run of fillable pixels and state 1 means inside one. One
            // seed is queued per run, and that seed's own horizontal search later covers the rest
            // of the run, even beyond x1..x2.
            int state = 0;
            int x;
            for (x = x1; x <= x2; x++)
            {
                switch (state)
                {
                    case 0: // not inside[x1...x2] which is ok.. now.. we see if we're on the border of the continued blob. Seed!
                        if (PointBelongsToSomeBlobAlready(x, y) == false && IsBlobBoundaryPoint(x, y) == false)
                        {
                            AddPointToStack(new Pt(x, y));
                            state = 1;
                        }
                        break;
                    case 1:  // search next seeds!!! 
                        if (PointBelongsToSomeBlobAlready(x, y) == true || IsBlobBoundaryPoint(x, y) == true)
                        {
                            state = 0; // Back from out of border. We're already accounted for in the FillLine.
                        }
                        break;
                }
            }

        }



        /// <summary>
        /// Finds the blob containing the seed point.
        /// </summary>
        /// <param name="srcImage">Image to find the blob in.</param>
        /// <param name="seedx">X coordinate of the seed point.</param>
        /// <param name="seedy">Y coordinate of the seed point.</param>
        /// <param name="blobStartingIntensity">Intensity above which a pixel starts a blob.</param>
        /// <param name="blobThresholdIntensity">Intensity below which a pixel is a blob border.</param>
        /// <returns>The found blob.</returns>
        public Blob FindBlob(Img srcImage, int seedx, int seedy, float blobStartingIntensity, float blobThresholdIntensity)
          {

            image = srcImage;
            // A fresh label image is built here, so labels from earlier calls do not block this
            // fill.
            imVisited = new Img(image.width, image.height, -1, Bitness.Gray8, "", "");
            borderThresh = blobThresholdIntensity;
            blobStartingThresh = blobStartingIntensity;

            int blobID = 1;   // start with 1.
            // The seed is not tested. If it is a boundary pixel, the returned blob has no points.
            IdentifyBlob(seedx, seedy, blobID);


            return currentBlob;

        }


    }
    
}
