using System;
using System.IO;

namespace TorleTor
{
  /// <summary>
  /// This class is used to read records from a file
  /// </summary>
  public class FileClock : IHardware, IDisposable
  {
    /// <summary>
    /// Filename
    /// </summary>
    private readonly string _fileName;
    /// <summary>
    /// StreamReader object
    /// </summary>
    private StreamReader _streamReader;
    /// <summary>
    /// Current Record
    /// </summary>
    private string _currentRecord;
    /// <summary>
    /// Initializes a new instance of the <see cref="FileClock"/> class.
    /// </summary>
    /// <param name="fileName">Name of the file.</param>
    public FileClock(string fileName)
    {
      _fileName = fileName;
    }

    #region IDevice Members

    /// <summary>
    /// connects the file
    /// </summary>
    public void Connect()
    {
      _streamReader = new StreamReader(_fileName);
    }

    /// <summary>
    /// disconnects the file
    /// </summary>
    public void Disconnect()
    {
      // Disconnect does nothing before Connect. The reader is not reset afterwards, so Connected
      // stays true.
      if (_streamReader == null) { return; }
      _streamReader.Close();
      _streamReader.Dispose();
    }

    /// <summary>
    /// gets a value indicating whether the file is connected
    /// </summary>
    /// <returns>returns true, if the file is connected correctly or false otherwise</returns>
    public bool Connected
    {
      get { return _streamReader != null; }
    }

    #endregion IDevice Members

    #region IDisposable Members

    /// <summary>
    /// Releases unmanaged and - optionally - managed resources
    /// </summary>
    public void Dispose()
    {
      Disconnect();
    }

    #endregion

    #region IFace Members

    /// <summary>
    /// checks if there are any records left
    /// </summary>
    /// <returns>true, if there are no records left in the file and false otherwise</returns>
    public bool IsEmpty()
    {
      if (_streamReader == null) { throw new HardwareException("not Connected"); }
      // A line is read only when none is buffered, so repeated calls do not advance the file. The
      // end of the file counts as empty.
      return _currentRecord == null ? ReadNextRecord() == false : false;
    }

    /// <summary>
    /// go to the next record
    /// </summary>
    public void NextRecord()
    {
      // Clearing the buffered line makes the next IsEmpty or GetRecord read the following line.
      _currentRecord = null;
    }

    /// <summary>
    /// gets the actual record
    /// </summary>
    /// <returns>actual record</returns>
    public Record GetRecord()
    {
      // This returns null at the end of the file, instead of throwing as StFace does.
      return IsEmpty() ? null : FileRecord.Parse(_currentRecord);
    }

    #endregion IFace Members

    /// <summary>
    /// reads teh next record
    /// </summary>
    /// <returns>true, if the next record could be read fine or false otherwise</returns>
    private bool ReadNextRecord()
    {
      _currentRecord = _streamReader.ReadLine();
      return _currentRecord != null;
    }
  }
}
