/*
 * Inflates a Huffman-coded stream of blocks into plain bytes. CopyStream wraps the input in an
 * InflateStream and pulls 4096-byte pieces until Read gives 0. InflateStream reads each block
 * header through a BitReader, then either copies stored bytes straight from the stream or decodes
 * literals and length/distance matches with that block's TreePair. Every byte given out also goes
 * into the SlidingWindow, because later matches copy from it. A match cut short by the caller's
 * buffer is kept in _pendingLength and _pendingDistance and finished at the start of the next
 * Read.
 */
using System;
using System.IO;

internal sealed class DeflateCodec {

    public static void CopyStream(Stream input, Stream output) {
        byte[] buffer = new byte[4096];
        InflateStream inflater = new InflateStream(input);
        int read;
        while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0) {
            output.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Pull-based decoder that resumes mid-block and mid-match from its fields, so one instance
    /// must be read in order by one caller.
    /// </summary>
    public sealed class InflateStream {
        private const int StoredBlock = 5;
        private const int FixedBlock = 3;
        private const int DynamicBlock = 1;

        private readonly BitReader _bits;
        private readonly SlidingWindow _window = new SlidingWindow(32769);
        private TreePair _trees;
        private bool _isLastChunk;
        private int _storedRemaining;
        private bool _isFinished;
        private int _pendingLength;
        private bool _endOfBlock;
        /// <summary>
        /// -1 means no block is open, so Read must read a header next; _pendingDistance only
        /// matters while _pendingLength is above 0.
        /// </summary>
        private int _blockType = -1;
        private int _pendingDistance = -1;

        public InflateStream(Stream input) {
            _bits = new BitReader(input);
        }

        public int Read(byte[] buffer, int offset, int count) {
            // A zero count returns before any header is read, so it never advances the stream.
            if (count == 0 || _isFinished) {
                return 0;
            }

            int total = 0;
            while (total < count) {
                // NextBlock gives false only after the block flagged last has been used up, and
                // _isFinished then ends every later call.
                while (_blockType < 0 && !_isFinished) {
                    _isFinished = !NextBlock();
                }

                if (_isFinished) {
                    break;
                }

                int read = InflateBlock(buffer, offset + total, count - total);
                // InflateBlock gives 0 only when the open block has nothing more, so resetting
                // _blockType makes the next pass read the following header; an empty block is
                // passed over without ending the Read.
                if (read > 0) {
                    total += read;
                } else {
                    _blockType = -1;
                }
            }

            return total;
        }

        private bool NextBlock() {
            if (_isLastChunk) {
                return false;
            }

            // One bit marks the final block and three pick its type; the flag takes effect only at
            // the next header read, after this block is used up.
            _isLastChunk = _bits.ReadBits(1) > 0;
            _blockType = _bits.ReadBits(3);
            if (_blockType == StoredBlock) {
                // Stored data starts on a byte boundary, so the rest of the current byte is
                // dropped. The two length bytes come low byte first, and the 16-bit value is XORed
                // with a constant to give the byte count.
                _bits.AlignToByte();
                int length = _bits.ReadBits(16) ^ 19927;
                _storedRemaining = length;
                _trees = null;
                _endOfBlock = true;
            } else if (_blockType == FixedBlock) {
                _trees = DeflateTables.FixedTrees;
                _storedRemaining = 0;
                _endOfBlock = false;
            } else if (_blockType == DynamicBlock) {
                CodeNode[] literalNodes;
                CodeNode[] distanceNodes;
                // The code lengths follow the header directly, so they are read before the trees
                // are built from them.
                ReadDynamicTrees(_bits, out literalNodes, out distanceNodes);
                _storedRemaining = 0;
                _trees = DeflateTables.BuildTreePair(literalNodes, distanceNodes);
                _endOfBlock = false;
            }

            return true;
        }

        private int InflateBlock(byte[] buffer, int offset, int count) {
            int start = offset;
            // Stored bytes go from the stream to the caller and the window; once _storedRemaining
            // is 0 the call returns 0 and Read closes the block.
            if (_blockType == StoredBlock) {
                if (_storedRemaining > 0) {
                    int segLength = Math.Min(count, _storedRemaining);
                    _bits.ReadRaw(buffer, offset, segLength);
                    _window.WriteBytes(buffer, offset, segLength);
                    _storedRemaining -= segLength;
                    count -= segLength;
                    offset += segLength;
                }
            } else if (!_endOfBlock) {
                // A match left unfinished by the previous call is completed before any new symbol
                // is decoded.
                if (_pendingLength > 0) {
                    CopyMatch(buffer, ref offset, ref count);
                }

                while (count > 0) {
                    int symbol = DecodeSymbol(_bits, _trees.LiteralTree);
                    // On 256 the bytes already written are returned; the next call returns 0
                    // because _endOfBlock stays set.
                    _endOfBlock = symbol == 256;
                    if (_endOfBlock) {
                        break;
                    }

                    if (symbol < 256) {
                        buffer[offset++] = (byte)symbol;
                        _window.WriteByte((byte)symbol);
                        count--;
                        continue;
                    }

                    // 257 to 285 are lengths followed by a distance code; a symbol above 285
                    // writes nothing and decoding goes on.
                    if (symbol <= 285) {
                        int length = ReadLength(_bits, symbol);
                        int distance = ReadDistance(_bits, _trees.DistanceTree);
                        _pendingDistance = distance;
                        _pendingLength = length;
                        CopyMatch(buffer, ref offset, ref count);
                    }
                }
            }

            return offset - start;
        }

        /// <summary>
        /// The source is at most distance bytes long, so an overlapping match repeats it: with
        /// history ending ab, distance 2 and length 5, chunk is ab and the output is ab, ab, a. A
        /// match split over two calls still resumes correctly, since its output repeats with period
        /// distance and the same distance back from the advanced window continues the pattern.
        /// </summary>
        private void CopyMatch(byte[] buffer, ref int offset, ref int count) {
            // Limiting to count leaves the rest of the match in _pendingLength for the next call.
            int length = Math.Min(_pendingLength, count);
            byte[] chunk = _window.CopyFromHistory(_pendingDistance, Math.Min(length, _pendingDistance));
            count -= length;
            _pendingLength -= length;
            while (length > chunk.Length) {
                Array.Copy(chunk, 0, buffer, offset, chunk.Length);
                offset += chunk.Length;
                length -= chunk.Length;
                _window.WriteBytes(chunk, 0, chunk.Length);
            }

            Array.Copy(chunk, 0, buffer, offset, length);
            offset += length;
            _window.WriteBytes(chunk, 0, length);
        }

        /// <summary>
        /// Returns false if the stream ends before count bytes have been discarded.
        /// </summary>
        public bool Skip(int count) {
            byte[] scratchData = new byte[1024];
            int read;
            while (count > 0 && (read = Read(scratchData, 0, Math.Min(1024, count))) > 0) {
                count -= read;
            }

            return count <= 0;
        }

        public void Drain() {
            var scratchData = new byte[1024];
            while (Read(scratchData, 0, 1024) > 0) { }
        }

        /// <summary>
        /// Takes one bit per level, 1 to Right and 0 to Left, until a leaf. A null child stops the
        /// loop, and reading Symbol then throws NullReferenceException.
        /// </summary>
        private static int DecodeSymbol(BitReader reader, HuffmanNode node) {
            while (node != null && !node.IsLeaf) {
                node = reader.ReadBits(1) > 0 ? node.Right : node.Left;
            }

            return node.Symbol;
        }

        private static int ReadLength(BitReader reader, int symbol) {
            int baseLength, extraBits;
            DeflateTables.GetLengthExtra(symbol, out baseLength, out extraBits);
            if (extraBits > 0) {
                return baseLength + reader.ReadBits(extraBits);
            }

            return baseLength;
        }

        /// <summary>
        /// The decoded code indexes both tables; any extra bits read after it are added to the base
        /// distance.
        /// </summary>
        private static int ReadDistance(BitReader reader, HuffmanNode tree) {
            int code = DecodeSymbol(reader, tree);
            int baseDistance = DeflateTables.DistanceBase[code];
            int extraBits = DeflateTables.DistanceExtraBits[code];
            if (extraBits <= 0) {
                return baseDistance;
            }

            return baseDistance + reader.ReadBits(extraBits);
        }

        /// <summary>
        /// Counts come first: 5 bits plus 257 literal/length codes, 5 bits plus 1 distance codes, 4
        /// bits plus 4 (4 to 19) code-length codes. Code-length code lengths arrive in
        /// CodeLengthOrder order, 3 bits each, and unsent entries stay 0. With literalCount 260,
        /// decoded entries 0 to 259 go to literalNodes and the rest to distanceNodes.
        /// </summary>
        private void ReadDynamicTrees(BitReader reader, out CodeNode[] literalNodes, out CodeNode[] distanceNodes) {
            int literalCount = reader.ReadBits(5) + 257;
            int distanceCount = reader.ReadBits(5) + 1;
            int codeLengthCodeCount = reader.ReadBits(4) + 4;
            int[] codeLengthOrder = DeflateTables.CodeLengthOrder;
            int[] codeLengthCodeLengths = new int[19];
            for (int i = 0; i < codeLengthCodeCount; i++) {
                codeLengthCodeLengths[codeLengthOrder[i]] = reader.ReadBits(3);
            }

            HuffmanNode codeLengthTree = DeflateTables.BuildTree(DeflateTables.CreateNodes(codeLengthCodeLengths));
            // Decoding both lists as one array lets a repeat run cross from the literal part into
            // the distance part.
            int[] literalAndDistanceLengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);

            literalNodes = new CodeNode[literalCount];
            for (int i = 0; i < literalCount; i++) {
                literalNodes[i].Length = literalAndDistanceLengths[i];
            }

            DeflateTables.AssignCodes(literalNodes);

            distanceNodes = new CodeNode[distanceCount];
            for (int i = 0; i < distanceCount; i++) {
                distanceNodes[i].Length = literalAndDistanceLengths[i + literalCount];
            }

            DeflateTables.AssignCodes(distanceNodes);
        }

        /// <summary>
        /// 0 to 15 are lengths; 16 repeats the previous length 3 to 6 times (2 extra bits), 17
        /// leaves 3 to 10 zeros (3 bits), 18 leaves 11 to 138 zeros (7 bits). Zeros need no write
        /// in the zeroed array, and adding count minus 1 lets the loop's increment finish the step:
        /// 18 with extra value 5 skips 16 entries. A 16 at index 0, or one running past count,
        /// throws IndexOutOfRangeException; a zero run past the end just ends the loop.
        /// </summary>
        private static int[] ReadCodeLengths(BitReader reader, HuffmanNode tree, int count) {
            var lengths = new int[count];
            for (int i = 0; i < count; i++) {
                int symbol = DecodeSymbol(reader, tree);
                if (symbol < 16) {
                    lengths[i] = symbol;
                } else if (symbol == 16) {
                    int repeat = reader.ReadBits(2) + 3;
                    for (int j = 0; j < repeat; j++) {
                        lengths[i + j] = lengths[i - 1];
                    }

                    i += repeat - 1;
                } else if (symbol == 17) {
                    int zeros = reader.ReadBits(3) + 3;
                    i += zeros - 1;
                } else if (symbol == 18) {
                    int zeros = reader.ReadBits(7) + 11;
                    i += zeros - 1;
                }
            }

            return lengths;
        }
    }

    /// <summary>
    /// Reads bits low bit first, pulling whole bytes one at a time. After each ReadBits fewer than
    /// 8 unused bits stay buffered, so AlignToByte drops only the rest of the current byte and
    /// ReadRaw can take the next bytes straight from the stream.
    /// </summary>
    private sealed class BitReader {
        private uint buffer;
        private int shiftBits;
        private int bitsInBuffer;
        private readonly Stream stream;
        internal long BitPosition;

        internal BitReader(Stream stream) {
            this.stream = stream;
        }

        /// <summary>
        /// Example: from empty, ReadBits(3) loads one byte and returns its low 3 bits; ReadBits(7)
        /// then loads a second byte at bit 8, returns bits 3 to 9 and, with 10 used, shifts them
        /// out leaving 6. Reading past the end of the stream throws OverflowException from the
        /// checked cast of -1.
        /// </summary>
        internal int ReadBits(int bits) {
            BitPosition += bits;
            for (int count = bits - (bitsInBuffer - shiftBits); count > 0; count -= 8) {
                buffer |= checked((uint)stream.ReadByte()) << bitsInBuffer;
                bitsInBuffer += 8;
            }
            int result = (int)(buffer >> shiftBits) & ((1 << bits) - 1);
            shiftBits += bits;

            if (bitsInBuffer == shiftBits) {
                bitsInBuffer = shiftBits = 0;
                buffer = 0u;
            } else if (shiftBits >= 8) {
                buffer >>= shiftBits;
                bitsInBuffer -= shiftBits;
                shiftBits = 0;
            }
            return result;
        }

        internal void AlignToByte() {
            if (bitsInBuffer != shiftBits) {
                BitPosition += bitsInBuffer - shiftBits;
            }
            bitsInBuffer = shiftBits = 0;
            buffer = 0u;
        }

        /// <summary>
        /// Bypasses the bit buffer, so it must follow AlignToByte; it stops early if the stream
        /// ends, and BitPosition grows only by the bytes read.
        /// </summary>
        internal void ReadRaw(byte[] data, int offset, int count) {
            int gotten = 0;
            int read;
            while (gotten < count && (read = stream.Read(data, offset + gotten, count - gotten)) > 0) {
                gotten += read;
            }
            BitPosition += gotten << 3;
        }
    }

    /// <summary>
    /// Circular history in which position is the next index to write and wraps to 0 at size.
    /// </summary>
    private sealed class SlidingWindow {
        private readonly byte[] buffer;
        private int position;
        internal int size;
        internal long totalWritten;

        internal SlidingWindow(int size) {
            this.size = size;
            buffer = new byte[size];
        }

        internal void WriteByte(byte value) {
            buffer[position++] = value;
            if (position >= size) {
                position = 0;
            }
            totalWritten++;
        }

        internal void WriteBytes(byte[] data, int offset, int count) {
            totalWritten += count;
            // A write of size bytes or more keeps only its last size bytes, from index 0, with
            // position back at 0.
            if (count >= size) {
                Array.Copy(data, offset + count - size, buffer, 0, size);
                position = 0;
                return;
            }

            // Example: size 10, position 8, count 5 puts two bytes at 8 and 9, three at 0 to 2,
            // and position becomes 3.
            if (position + count > size) {
                int firstPart = size - position;
                int secondPart = position + count - size;
                Array.Copy(data, offset, buffer, position, firstPart);
                Array.Copy(data, offset + firstPart, buffer, 0, secondPart);
                position = secondPart;
                return;
            }

            Array.Copy(data, offset, buffer, position, count);
            position += count;
            if (position == size) {
                position = 0;
            }
        }

        /// <summary>
        /// Example: size 10, position 2, distance 5, length 4 gives wrapped 3, so indices 7 to 9
        /// are copied, then index 0.
        /// </summary>
        internal byte[] CopyFromHistory(int distance, int length) {
            var result = new byte[length];
            if (position >= distance) {
                Array.Copy(buffer, position - distance, result, 0, length);
                return result;
            }

            int wrapped = distance - position;
            if (wrapped >= length) {
                Array.Copy(buffer, size - wrapped, result, 0, length);
                return result;
            }

            Array.Copy(buffer, size - wrapped, result, 0, wrapped);
            Array.Copy(buffer, 0, result, wrapped, length - wrapped);
            return result;
        }
    }
}
