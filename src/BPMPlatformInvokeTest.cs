/// <summary>
/// C# part enabling the communication between native C/C++/JAVA code and the .Net BPM Code
/// </summary>
class PlatformInvokeTest
{
    /// <summary>
    /// Shared model kept across calls: the first Train creates it, later Train calls keep adding to
    /// it, GetConfig replaces it, and Classify and SetConfig read it, so one of the first two must
    /// run before the others.
    /// </summary>
    static BayesPointMachine.BPM bpmIncremental;
    /// <summary>
    /// Two classes by default; GetConfig overwrites this with the class count stored in a loaded
    /// model.
    /// </summary>
    static int nClass = 2;
    static double noisePrec;
    static int totalFeatures;

    /// <summary>
    /// Sets the default noise precision of 0.1 that a model built by Train uses when no
    /// configuration has been loaded.
    /// </summary>
    static PlatformInvokeTest()
    {
        System.Console.WriteLine("Bayes Point Machine initialized ...");
        bpmIncremental = null;
        noisePrec = 0.1;
    }

    /// <summary>
    /// Incremental Learning 
    /// </summary>
    public static double Train([System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 1)]
                                    double[] values,
                                        int maxSize,
                                        int actualSize,
                                        int vectorsCount)
    {
        // Each vector is stored as its features followed by one class label, so the row length
        // minus one is the feature count; for example 15 values over 3 vectors gives 15 / 3 - 1 =
        // 4 features. Integer division assumes every row has the same length.
        totalFeatures = actualSize / vectorsCount - 1; // -1 because of the class

        // Only the first call builds the model, using that call's feature count; later calls reuse
        // it, so their rows must have the same number of features.
        if (bpmIncremental == null)
        {
            bpmIncremental = new BayesPointMachine.BPM(nClass, totalFeatures, noisePrec);
            bpmIncremental.TrainingEngine.ShowProgress = false;
            bpmIncremental.TestEngine.ShowProgress = false;
        }

        MicrosoftResearch.Infer.Distributions.VectorGaussian[] gaussians = new MicrosoftResearch.Infer.Distributions.VectorGaussian[nClass];

        // Data per chunk (vectors)
        int chunks = 60;
        // Splits the data into 60 chunks when there are more than 60 vectors; otherwise one chunk
        // holds all of them, so 50 vectors become a single chunk of 50.
        int chunkSize = -1;
        if (vectorsCount > chunks)
        {
            chunkSize = vectorsCount / chunks;
        }
        else
        {
            chunkSize = vectorsCount;
            chunks = 1;
        }
        System.Console.WriteLine("Vectors per chunk x number of features: " + chunkSize + " x " + totalFeatures);
        try
        {
            ///// We run the following code iteratively as new data comes in. Here, we simulate it
            for (int i = 0; i < chunks; i++)
            {
                ///// Keep on Training the model (with one vector) or a bunch, which is more efficient (i.e.,if chunksize > 1)
                // here we get the weights of the model
                System.Collections.Generic.List<MicrosoftResearch.Infer.Maths.Vector>[] vectorsGroup = PrepareData(values, actualSize, nClass, vectorsCount, totalFeatures, i, chunkSize);
                // Each call adds one chunk's evidence to the same model, and gaussians ends up
                // holding the weight distributions from the last step.
                gaussians = bpmIncremental.TrainIncremental(vectorsGroup);
            }

            // Integer division can leave vectors past the 60 full chunks; for example 130 vectors
            // give a chunk size of 2 and cover 120, leaving 10.
            int remainingVectors = vectorsCount - chunks * chunkSize;
            if (remainingVectors > 0)
            {
                // Process the reamining vectors
                for (int r = chunks; r * chunkSize < vectorsCount; r++)
                {
                    // Continues with the same chunk size past the 60 full chunks; in the
                    // 130-vector example, chunks 60 to 64 take 2 vectors each, covering the
                    // remaining 10.
                    System.Collections.Generic.List<MicrosoftResearch.Infer.Maths.Vector>[] vectorsGroup = PrepareData(values, actualSize, nClass, vectorsCount, totalFeatures, r, chunkSize);
                    gaussians = bpmIncremental.TrainIncremental(vectorsGroup);
                }
            }
        }
        catch (MicrosoftResearch.Infer.Maths.PositiveDefiniteMatrixException e)
        {
            System.Console.WriteLine("[Bayes Point Machine excpetion in .NET]: " + e.Message);
            // Return codes tell the native caller what happened: 2 for a matrix that is not
            // positive definite, 1 for any other exception, 0 for success.
            return 2;
        }
        catch (System.Exception e)
        {
            System.Console.WriteLine("[Bayes Point Machine excpetion in .NET]: " + e.Message);
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Picks out vectors nChunk * vectorsPerChunk up to the end of that chunk and groups their
    /// features by class, giving the per-class lists that TrainIncremental takes.
    /// </summary>
    public static System.Collections.Generic.List<MicrosoftResearch.Infer.Maths.Vector>[] PrepareData(double[] values,
                                                                                int count,
                                                                                int nClass,
                                                                                int vectorsCount,
                                                                                int featureCount,
                                                                                int nChunk,
                                                                                int vectorsPerChunk)
    {
        System.Collections.Generic.List<MicrosoftResearch.Infer.Maths.Vector>[] yData = new System.Collections.Generic.List<MicrosoftResearch.Infer.Maths.Vector>[nClass];
        for (int i = 0; i < nClass; i++)
            yData[i] = new System.Collections.Generic.List<MicrosoftResearch.Infer.Maths.Vector>();

        // Vector offset
        int j = nChunk * vectorsPerChunk;
        // The second condition keeps the last, shorter chunk from reading past vectorsCount.
        while (j < nChunk * vectorsPerChunk + vectorsPerChunk && j < vectorsCount)
        {
            double[] v = new double[featureCount];
            // The label sits right after the features of row j; with 4 features, the label of row
            // 2 is at index 2 * 5 + 4 = 14.
            int bClass = System.Convert.ToInt32(values[j * (featureCount + 1) + featureCount]);
            // Labels arrive starting at 1, so label 1 goes to list 0 and label 2 to list 1.
            bClass = bClass - 1;

            for (int k = 0; k < v.Length; k++)
                v[k] = values[j * (featureCount + 1) + k];

            // A label of 0 or below is reported and its vector is left out instead of being
            // trained on.
            if (bClass < 0)
            {
                System.Console.WriteLine("Invalid class index:" + bClass);
            }
            else
                yData[bClass].Add(MicrosoftResearch.Infer.Maths.Vector.FromArray(v));
            j++;
        }
        return yData;
    }

    /// <summary>
    /// SizeParamIndex = 1 tells the marshaller to take the array length from maxSize; only the
    /// first featuresCount values are used as the vector to classify.
    /// </summary>
    public static double Classify([System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.LPArray, SizeParamIndex = 1)]
                                    double[] values,
                                        int maxSize,
                                        int featuresCount)
    {
        ///// Predict classes
        double[] data = new double[featuresCount];
        for (int j = 0; j < featuresCount; j++)
        {
            data[j] = values[j];
        }

        MicrosoftResearch.Infer.Maths.Vector[] testData = new MicrosoftResearch.Infer.Maths.Vector[1];
        testData[0] = MicrosoftResearch.Infer.Maths.Vector.FromArray(data);

        MicrosoftResearch.Infer.Distributions.Discrete[] yPred = bpmIncremental.Test(testData);

        // Classifies a single vector and returns the predicted probability of the first class, the
        // one labelled 1 in the training data.
        return yPred[0].GetProbs()[0];
    }

    /// <summary>
    /// Load a serialized model as a .NET model
    /// </summary>
    public static string GetConfig(System.IntPtr dataBytes, int maxSize, int actualSize)
    {
        // Copies exactly actualSize bytes out of native memory so they can be read as a serialized
        // SerializationObject.
        byte[] arrByte = new byte[actualSize];
        System.Runtime.InteropServices.Marshal.Copy(dataBytes, arrByte, 0, actualSize);

        SerializationObject _object = DeSerializeObject(arrByte);
        noisePrec = _object.noisePrec;
        totalFeatures = _object.nFeatures;
        nClass = _object.nClass;

        // Replaces any current model with a new one sized from the stored settings and gives it
        // the saved weight distributions, so later Train calls continue from the loaded state.
        bpmIncremental = new BayesPointMachine.BPM(nClass, totalFeatures, noisePrec);
        bpmIncremental.SaveData = _object.wInitTrainModel;
        bpmIncremental.TrainingEngine.ShowProgress = false;
        bpmIncremental.TestEngine.ShowProgress = false;

        // Callers receive only this fixed string; the loaded state lives in the static fields.
        return "not used";
    }

    /// <summary>
    /// Writes the current model settings and weight distributions into a native buffer of arraySize
    /// bytes and returns how many bytes were written.
    /// </summary>
    public static int SetConfig(System.IntPtr dataBytes, int arraySize)
    {
        SerializationObject _object;
        _object.nClass = nClass;
        _object.nFeatures = totalFeatures;
        _object.noisePrec = noisePrec;
        _object.wInitTrainModel = bpmIncremental.SaveData;

        byte[] arrByte = SerializeObject(_object);
        
        // Throws before any copy if the native buffer cannot hold the whole model, so no partial
        // data is written.
        if(arraySize < arrByte.Length)
            throw new System.Exception("[Bayes Point Machine excpetion in .NET]: Buffer for model is not big enough!");
      
        System.Runtime.InteropServices.Marshal.Copy(arrByte, 0, dataBytes, arrByte.Length);
        return arrByte.Length;
    }

    public static byte[] SerializeObject(SerializationObject data)
    {
        System.IO.MemoryStream mem_stream = new System.IO.MemoryStream();
        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
        binaryFormatter.Serialize(mem_stream, data);
        // After Serialize the stream position is at its end; ReadToEnd goes back to position 0
        // before reading, so the whole serialized object is captured.
        byte[] buffer = ReadToEnd(mem_stream);
        mem_stream.Close();

        return buffer;
    }

    public static SerializationObject DeSerializeObject(byte[] input)
    {
        System.IO.MemoryStream mem_stream = new System.IO.MemoryStream(input);
        System.Runtime.Serialization.Formatters.Binary.BinaryFormatter binaryFormatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
        SerializationObject _object = (SerializationObject)binaryFormatter.Deserialize(mem_stream);
        mem_stream.Close();

        return _object;
    }

    /// <summary>
    /// Reads the whole stream into a byte array
    /// </summary>
    public static byte[] ReadToEnd(System.IO.Stream stream)
    {
        // Remembers the caller's position so the finally block can put it back after reading from
        // the start.
        long originalPosition = 0;

        if (stream.CanSeek)
        {
            originalPosition = stream.Position;
            stream.Position = 0;
        }

        try
        {
            byte[] readBuffer = new byte[4096];

            int totalBytesRead = 0;
            int bytesRead;

            // Reads into the free tail of the buffer until Read returns 0.
            while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
            {
                totalBytesRead += bytesRead;

                // When the buffer is full, one byte is probed to tell the end of the stream from
                // more data; if more data follows, the buffer is doubled (4096, 8192, ...) and the
                // probed byte is stored at the next position.
                if (totalBytesRead == readBuffer.Length)
                {
                    int nextByte = stream.ReadByte();
                    if (nextByte != -1)
                    {
                        byte[] temp = new byte[readBuffer.Length * 2];
                        System.Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
                        System.Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
                        readBuffer = temp;
                        totalBytesRead++;
                    }
                }
            }

            byte[] buffer = readBuffer;
            // Trims the result to the bytes actually read; a stream of exactly 4096 bytes returns
            // the buffer itself, with nothing copied.
            if (readBuffer.Length != totalBytesRead)
            {
                buffer = new byte[totalBytesRead];
                System.Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
            }
            return buffer;
        }
        finally
        {
            if (stream.CanSeek)
            {
                stream.Position = originalPosition;
            }
        }
    }
}

/// <summary>
/// BinaryFormatter needs this attribute to serialize the struct that carries the model between
/// native callers and .NET.
/// </summary>
[System.Serializable()]
struct SerializationObject
{
    // BPM data
    public int nClass;
    public int nFeatures;
    /// <summary>
    /// Noise precision the model was created with; GetConfig passes it back to the BPM constructor.
    /// </summary>
    public double noisePrec;

    // Init Train Model Data
    public MicrosoftResearch.Infer.Distributions.VectorGaussian[] wInitTrainModel;
}
